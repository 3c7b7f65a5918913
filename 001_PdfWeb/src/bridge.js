// 창(Bridge.cs)과 화면 사이 다리의 화면 쪽. Bridge.Start가 모든 문서에 화면 스크립트보다 먼저 넣는다(맨 위 프레임만).
// chrome.webview로 주고받는다: 요청은 id를 달고 같은 id의 답을 기다린다. 창이 넘긴 파일은 파일 손잡이가 되어
// 'pdfweb-open' 이벤트로, 그 밖의 알림('openFail', 'saved' …)은 'pdfweb-<t>' 이벤트로 화면에 간다.
(() => {
  const wv = window.chrome && chrome.webview;
  if (!wv || window.top !== window || window.__gbBridge) return;
  window.__gbBridge = true;
  const L = window.PDFWEB_LITE = window.PDFWEB_LITE || {};
  const post = m => wv.postMessage(m);
  const waits = {}; let seq = 0;
  const ask = m => new Promise(r => { m.id = ++seq; waits[m.id] = r; post(m); });
  const b64 = blob => new Promise((ok, no) => {
    const r = new FileReader();
    r.onload = () => ok(r.result.slice(r.result.indexOf(',') + 1));
    r.onerror = () => no(r.error);
    r.readAsDataURL(blob);
  });

  // 창이 준 {name, path, type, url, mtime} → 파일 손잡이(읽기는 url에서, 쓰기는 'write'로 같은 파일에)
  const handle = f => ({
    kind: 'file', name: f.name, path: f.path, type: f.type, url: f.url,
    async getFile() {
      const r = await fetch(f.url, { cache: 'no-store' });
      if (!r.ok) throw new DOMException(f.name + ': ' + r.status + ' ' + r.statusText, 'NotReadableError');
      return new File([await r.blob()], f.name, { type: f.type, lastModified: f.mtime });
    },
    async createWritable() {
      const parts = [];
      return {
        async write(d) { parts.push(d && d.type === 'write' ? d.data : d); },
        async abort() { parts.length = 0; },
        async close() {
          const m = await ask({ t: 'write', url: f.url, data: await b64(new Blob(parts)) });
          if (m.ok) { f.mtime = Date.now(); return; }
          const err = String(m.err || '');
          // 파일이 쓰이고 있으면 창이 'NoModificationAllowedError: …'로 알린다(Bridge.WriteBack)
          throw err.startsWith('NoModificationAllowedError') ? new DOMException(err, 'NoModificationAllowedError') : new Error(err);
        },
      };
    },
    async queryPermission() { return 'granted'; },
    async requestPermission() { return 'granted'; },
  });

  wv.addEventListener('message', e => {
    const m = e.data;
    if (!m || !m.t) return;
    if (m.id != null && waits[m.id]) { const r = waits[m.id]; delete waits[m.id]; r(m); return; }
    if (m.t === 'update') { card(m); return; }
    if (m.files) m.files = m.files.map(handle);
    dispatchEvent(new CustomEvent('pdfweb-' + m.t, { detail: m }));
  });

  // <input type=file>: click(), showPicker(), 사람의 클릭 모두 창의 열기 대화상자로 간다
  const pick = async inp => {
    const m = await ask({ t: 'pick', accept: inp.accept, multiple: inp.multiple });
    if (!m.files || !m.files.length) return;   // 고르지 않았으면 그대로 둔다
    const dt = new DataTransfer();
    for (const f of m.files) dt.items.add(await handle(f).getFile());
    inp.files = dt.files;
    inp.dispatchEvent(new Event('input', { bubbles: true }));
    inp.dispatchEvent(new Event('change', { bubbles: true }));
  };
  const isFile = el => el instanceof HTMLInputElement && el.type === 'file';
  const click = HTMLElement.prototype.click, show = HTMLInputElement.prototype.showPicker;
  // 문서에 붙은 입력은 아래 클릭 가로채기가 받고, 붙지 않은 입력은 여기서 바로 고른다
  HTMLElement.prototype.click = function () { if (isFile(this) && !this.isConnected) pick(this); else click.call(this); };
  HTMLInputElement.prototype.showPicker = function () { if (isFile(this)) pick(this); else return show.call(this); };
  addEventListener('click', e => {
    const el = e.composedPath()[0];
    if (isFile(el) && !el.disabled) { e.preventDefault(); pick(el); }
  }, true);

  // 다른 이름으로 저장: 창의 저장 대화상자가 고른 파일의 손잡이, 고르지 않으면 AbortError
  window.showSaveFilePicker = async (o = {}) => {
    const accept = (o.types || []).flatMap(t => Object.values(t.accept || {}).flat()).join(',');
    const m = await ask({ t: 'savepick', name: o.suggestedName || '', accept });
    if (!m.file) throw new DOMException('The user aborted a request.', 'AbortError');
    return handle(m.file);
  };

  // 알고 있는 경로로 열기(답은 'pdfweb-open' 또는 'pdfweb-openFail')와 문제 알리기({ok, code})
  L.openPath = path => post({ t: 'openPath', path });
  L.report = async body => {
    const m = await ask({ t: 'report', body: typeof body === 'string' ? body : JSON.stringify(body) });
    return { ok: m.ok, code: m.code };
  };

  // 문서 제목이 바뀔 때마다 창 제목으로
  let title = '';
  const sendTitle = () => {
    if (document.title === title) return;
    title = document.title;
    if (title) post({ t: 'title', name: title });
  };
  new MutationObserver(sendTitle).observe(document, { subtree: true, childList: true, characterData: true });
  addEventListener('load', () => { sendTitle(); post({ t: 'ready' }); }, { once: true });

  // 업데이트 알림 카드: #gb-update의 열린 그림자 루트(SelfTest가 그 글을 읽는다)
  const css = new CSSStyleSheet();
  css.replaceSync(`div{position:fixed;right:16px;bottom:16px;z-index:2147483647;max-width:360px;padding:16px 18px;
    border-radius:12px;background:#fff;color:#1d1d1f;font:14px 'Malgun Gothic',sans-serif;box-shadow:0 4px 18px rgba(0,0,0,.18)}
    b{display:block;margin-bottom:4px}p{margin:0 0 12px;color:#6e6e73}
    button{font:inherit;margin-right:6px;padding:5px 12px;border:1px solid #c9ccd3;border-radius:6px;background:#f5f6f8;cursor:pointer}
    button:first-of-type{background:#0a66d8;border-color:#0a66d8;color:#fff}`);
  const card = m => {
    const old = document.getElementById('gb-update');
    if (old) old.remove();
    const host = document.createElement('div');
    host.id = 'gb-update';
    const s = host.attachShadow({ mode: 'open' });
    s.adoptedStyleSheets = [css];
    s.innerHTML = '<div><b></b> <p></p> <button data-a="install">설치</button> <button data-a="later">나중에</button>'
                + ' <button data-a="skip">다시 보지 않기</button></div>';
    const when = d => d ? ' (' + d + ')' : '';
    s.querySelector('b').textContent = '새 버전 ' + m.ver + when(m.verDate);
    s.querySelector('p').textContent = '지금 버전 ' + m.cur + when(m.curDate);
    s.querySelectorAll('button').forEach(b => b.onclick = () => { post({ t: 'upd', a: b.dataset.a }); host.remove(); });
    (document.body || document.documentElement).append(host);
  };
})();
