namespace ZalmeLia.Core;

/// <summary>The vehicle interface (VIM) the technician selects or the device inventory identifies.</summary>
public enum VehicleInterfaceModule
{
    Unknown,
    AutelMaxiSys,
    MongooseMfc,
    MongooseMfc3
}
