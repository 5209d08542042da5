// The Node side of ZalmeLia.Core's PlaywrightDriverClient. It attaches to an already running
// Chromium-based browser over CDP (playwright-core, no browser download) and acts on its pages.
// Protocol: one JSON request a line on stdin, {"id":1,"command":"click","args":{...}}, answered by
// one JSON line on stdout, {"id":1,"ok":true,"result":...} or {"id":1,"ok":false,"error":"..."}.
// Requests run one at a time, in the order they arrive; the driver exits when stdin closes.
'use strict';
const readline = require('readline');
const { chromium } = require('playwright-core');

let browser = null;
let current = null; // the page the last targeted request used: requests naming no page act on it
let presentation = null;

const pages = () => (browser ? browser.contexts().flatMap(context => context.pages()) : []);
const contains = (text, part) => text.toLowerCase().includes(part.toLowerCase());

// A page is picked by a part of its URL and/or title; with neither, the current page is used.
async function findPage(url, title) {
  if (!browser) throw new Error('Not connected: send connect first.');
  if (!url && !title) {
    if (!current || current.isClosed()) throw new Error('Target page, context or browser has been closed');
    return current;
  }
  for (const page of pages()) {
    if (url && !contains(page.url(), url)) continue;
    if (title && !contains(await page.title().catch(() => ''), title)) continue;
    return (current = page);
  }
  throw new Error(`No open page matched url=${url ?? '*'} title=${title ?? '*'}`);
}

// Runs one element action; with presentation on, it is paced and the element outlined first.
async function act(args, action) {
  const page = await findPage(args.targetUrl, args.title);
  const locator = page.locator(args.selector).first();
  try {
    if (presentation?.enabled) {
      await page.waitForTimeout(presentation.beforeActionDelayMs);
      await locator.evaluate((element, ms) => {
        const outline = element.style.outline;
        element.style.outline = '3px solid #e8a33d';
        setTimeout(() => { element.style.outline = outline; }, ms);
      }, presentation.highlightMs, { timeout: args.timeoutMs });
    }
    await action(locator, { timeout: args.timeoutMs });
    if (presentation?.enabled) await page.waitForTimeout(presentation.afterActionDelayMs);
  } catch (error) {
    throw new Error(`${args.label ?? args.selector}: ${error.message}`);
  }
  return page.url();
}

const commands = {
  async connect(args) {
    browser = await chromium.connectOverCDP(args.endpoint, { timeout: args.timeoutMs });
    presentation = args.presentation ?? null;
    current = await findPage(args.targetUrl, args.title).catch(() => pages()[0] ?? null);
    if (presentation?.enabled && current && presentation.windowWidth) {
      const session = await current.context().newCDPSession(current);
      const { windowId } = await session.send('Browser.getWindowForTarget');
      await session.send('Browser.setWindowBounds', {
        windowId,
        bounds: { left: presentation.windowX, top: presentation.windowY, width: presentation.windowWidth, height: presentation.windowHeight, windowState: 'normal' }
      });
      await current.bringToFront();
    }
    return null;
  },
  async observe(args) {
    const page = await findPage(args.targetUrl, args.title);
    const visibleText = await page.evaluate(() => (document.body ? document.body.innerText : ''));
    return { url: page.url(), visibleText };
  },
  click: args => act(args, (locator, options) => locator.click(options)),
  fill: args => act(args, async (locator, options) => {
    if (!presentation?.enabled) return locator.fill(args.value, options);
    await locator.fill('', options);
    await locator.pressSequentially(args.value, { ...options, delay: presentation.typeDelayMs });
  }),
  selectOption: args => act(args, (locator, options) => locator.selectOption(args.value, options)),
  async reload(args) {
    const page = await findPage(args.targetUrl, args.title);
    await page.reload({ timeout: args.timeoutMs });
    return page.url();
  },
  async waitForSelector(args) {
    const page = await findPage(args.targetUrl, args.title);
    await page.waitForSelector(args.selector, { state: args.state ?? 'visible', timeout: args.timeoutMs });
    return null;
  },
  async selectInventory(args) {
    const page = await findPage(args.targetUrl, args.title);
    return page.$$eval('select', selects => selects.map((select, index) => ({
      index,
      id: select.id,
      disabled: select.disabled,
      visible: select.getClientRects().length > 0 && getComputedStyle(select).visibility !== 'hidden',
      value: select.selectedIndex >= 0 ? select.options[select.selectedIndex].text : '',
      options: Array.from(select.options, option => option.text)
    })));
  }
};

let queue = Promise.resolve();
readline.createInterface({ input: process.stdin }).on('line', line => {
  queue = queue.then(async () => {
    let request = {};
    let reply;
    try {
      request = JSON.parse(line);
      const handler = commands[request.command];
      if (!handler) throw new Error(`Unknown command '${request.command}'.`);
      reply = { id: request.id, ok: true, result: (await handler(request.args ?? {})) ?? null };
    } catch (error) {
      reply = { id: request.id, ok: false, error: String(error?.message ?? error).split('\n')[0] };
    }
    process.stdout.write(JSON.stringify(reply) + '\n');
  });
}).on('close', () => queue.then(() => process.exit(0)));
