// Injected into every page by MainForm.Prepare: the page's side of the app's messages.
(() => {
  const webview = window.chrome && window.chrome.webview;
  if (!webview) return;
  window.countyControl = {
    version: '__VERSION__',
    // t is overlay, minimize, drag, keys or bodycam (with on: true or false).
    send: (t, extra) => webview.postMessage(Object.assign({ t }, extra)),
  };
  // Each message the app posts is { detail }; the page listens for 'countycontrol' on window.
  webview.addEventListener('message', e => {
    if (e.data && e.data.detail) window.dispatchEvent(new CustomEvent('countycontrol', { detail: e.data.detail }));
  });
})();
