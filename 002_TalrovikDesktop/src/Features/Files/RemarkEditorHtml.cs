/*
 * Produces the self-contained HTML page for a rich-text remark editor, plus the JavaScript
 * snippets a host web view runs against that page. Build fills the template's style slot with a
 * :root block of theme colour variables and replaces every __L_…__ marker with HTML-encoded
 * localized text. The generated scripts call window.__configure and window.__setContent, or
 * rewrite the root element's inline style, so they only work once a page built here is loaded. The
 * page reports back through window.webkit.messageHandlers.remark with save, cancel and openLink
 * messages. Build and ThemeScript both walk ThemeVariables, so the page and later theme updates
 * use the same variable names.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 备注富文本编辑器的 HTML 文档（对齐 115 → 云端设置 → 文件选项 → 默认备注信息 的编辑器）。
/// contenteditable + execCommand 工具栏，通过 postMessage 把 HTML 回传给宿主。
/// 内嵌 <c>window.webkit</c> 垫片，使 WebView2 与 WebKit 宿主共用同一套 JS 消息接口。
/// </summary>
internal static class RemarkEditorHtml
{
    /// <summary>
    /// Defines window.webkit.messageHandlers.remark.postMessage on top of
    /// window.chrome.webview.postMessage, so the page's script can use one call on either host. A
    /// string is forwarded unchanged and anything else goes through JSON.stringify. On this path
    /// the save, cancel and openLink objects therefore arrive at the host as JSON text such as
    /// {"type":"cancel"}. The page only touches window.webkit inside click and key handlers, so the
    /// shim has to exist before the user can trigger one of them.
    /// </summary>
    internal const string BridgeShim =
        "window.webkit = { messageHandlers: { remark: { postMessage: m => window.chrome.webview.postMessage(typeof m === 'string' ? m : JSON.stringify(m)) } } };";

    /// <summary>
    /// The page stores the editor's selection in savedRange on every selectionchange inside #ed and
    /// restores it before a colour or link is applied, because clicking a popover would otherwise
    /// clear it; toolbar and popover mousedowns are cancelled for the same reason. __setContent
    /// loads input that looksHtml flags as HTML directly, and otherwise converts it with mdToHtml;
    /// both paths pass through clean, which drops script-like elements, on* attributes and
    /// javascript:/vbscript: URLs. API.save posts the trimmed innerHTML and turns a lone &lt;br&gt;
    /// or &lt;div&gt;&lt;br&gt;&lt;/div&gt; into an empty string.
    /// </summary>
    private const string Template = """
<!DOCTYPE html><html><head><meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<style>
  /*__X115_VARS__*/
  * { box-sizing: border-box; -webkit-user-select: none; user-select: none; }
  html,body { margin:0; height:100%; font-family:"Microsoft YaHei","微软雅黑","Segoe UI",sans-serif;
              color:var(--text-main,#1A2734); background:var(--surface,#fff); }
  .wrap { display:flex; flex-direction:column; height:100%; }
  .hd { position:relative; display:flex; align-items:center; justify-content:center; height:56px; flex:0 0 auto; }
  .hd .title { font-size:17px; font-weight:600; }
  .hd .close { position:absolute; right:20px; display:flex; align-items:center; gap:6px; color:var(--text-sub,#9AA5B1); font-size:13px; cursor:pointer; }
  .hd .close svg { width:20px; height:20px; }
  .tb { display:flex; align-items:center; gap:2px; padding:8px 14px; border-top:1px solid var(--hairline,#EEF1F4); border-bottom:1px solid var(--hairline,#EEF1F4);
        background:var(--toolbar-bg,#FAFBFC); flex:0 0 auto; flex-wrap:wrap; }
  .tb .btn { width:34px; height:34px; display:flex; align-items:center; justify-content:center; border-radius:7px; cursor:pointer; color:var(--text-main,#3A4654); }
  .tb .btn:hover { background:var(--btn-hover-bg,#ECEFF3); }
  .tb .btn.on { background:var(--active-bg,#E2ECFF); color:var(--brand,#2777F8); }
  .tb .sep { width:1px; height:20px; background:var(--divider,#E2E6EC); margin:0 6px; }
  .tb svg { width:22px; height:22px; }
  .pop { position:absolute; display:none; gap:6px; padding:8px; background:var(--surface-elevated,#fff); border:1px solid var(--divider,#E2E6EC); border-radius:8px;
         box-shadow:0 4px 16px rgba(0,0,0,.12); z-index:10; flex-wrap:wrap; width:148px; }
  .pop.show { display:flex; }
  .pop .sw { width:20px; height:20px; border-radius:50%; cursor:pointer; border:1px solid rgba(0,0,0,.08); }
  .ed { flex:1 1 auto; overflow:auto; padding:22px; font-size:14px; line-height:1.7; outline:none;
        color:var(--text-main,#1A2734); caret-color:var(--brand,#2777F8); background:var(--surface,#fff);
        -webkit-user-select:text; user-select:text; }
  .ed:empty:before { content:attr(data-ph); color:var(--placeholder,#B6C1CD); }
  .quote { display:none; margin:12px 22px 0; padding:10px 12px; background:var(--toolbar-bg,#F5F7FA); border-left:3px solid var(--brand,#2777F8);
           border-radius:6px; color:var(--text-muted,#64707A); font-size:13px; line-height:1.6; max-height:76px; overflow:auto;
           -webkit-user-select:text; user-select:text; flex:0 0 auto; }
  .quote.show { display:block; }
  .ed a { color:var(--brand,#2777F8); cursor:pointer; }
  .ft { display:flex; align-items:center; height:64px; padding:0 22px; border-top:1px solid var(--hairline,#EEF1F4); flex:0 0 auto; gap:12px; }
  .ft .tip { display:flex; align-items:center; gap:7px; color:var(--text-sub,#9AA5B1); font-size:13px; }
  .ft .tip svg { width:16px; height:16px; }
  .ft .sp { flex:1; }
  .ft .b { height:40px; padding:0 22px; border-radius:8px; font-size:14px; cursor:pointer; display:flex; align-items:center; }
  .ft .cancel { color:var(--text-main,#1A2734); background:var(--surface,#fff); border:1px solid var(--input-border,#DCE2E8); }
  .ft .cancel:hover { background:var(--toolbar-bg,#F5F7FA); }
  .ft .save { color:var(--on-brand,#fff); background:var(--brand,#2777F8); border:none; margin-left:4px; }
  .ft .save:hover { background:var(--brand-hover,#266EE3); }
</style></head>
<body>
<div class="wrap">
  <div class="hd">
    <span class="title">__L_TITLE__</span>
    <span class="close" onclick="API.cancel()"><span>__L_ESC_CLOSE__</span><svg viewBox="0 0 20 20"><path fill="currentColor" fill-rule="nonzero" d="m12.125 10.711 3.536 3.536a1 1 0 0 1-1.414 1.414l-4.243-4.243-4.243 4.243a1 1 0 1 1-1.414-1.414l3.536-3.536a1 1 0 0 0 0-1.414L4.347 5.76a1 1 0 0 1 1.414-1.414l4.243 4.243 4.243-4.243a1 1 0 0 1 1.414 1.414l-3.536 3.536a1 1 0 0 0 0 1.414"/></svg></span>
  </div>
  <div class="tb" id="tb">
    <div class="btn" data-cmd="undo" title="__L_UNDO__"><svg viewBox="0 0 22 22"><path fill="currentColor" fill-rule="evenodd" d="M3 19v-1h9.5a6.5 6.5 0 1 0 0-13H4.415L7.95 8.536l-.707.707L3 5 3 4h9.5a7.5 7.5 0 0 1 0 15z"/></svg></div>
    <div class="btn" data-cmd="redo" title="__L_REDO__"><svg viewBox="0 0 22 22"><path fill="currentColor" fill-rule="evenodd" d="M19 19v-1H9.5a6.5 6.5 0 1 1 0-13h8.085L14.05 8.536l.707.707L19 5 19 4H9.5a7.5 7.5 0 0 0 0 15z"/></svg></div>
    <div class="sep"></div>
    <div class="btn" data-cmd="bold" title="__L_BOLD__"><svg viewBox="0 0 22 22"><path fill="currentColor" fill-rule="evenodd" d="M4 3v15.958a1 1 0 0 0 1.041.999l7.13-.295c1.704 0 3.073-.36 4.081-1.056 1.152-.816 1.752-2.04 1.752-3.672 0-1.152-.336-2.089-.984-2.833-.672-.72-1.560-1.176-2.689-1.368.865-.264 1.585-.72 2.137-1.392.552-.696.84-1.536.84-2.52q0-2.016-1.368-3.168C15.027 2.885 13.536 2 12 2H5a1 1 0 0 0-1 1m2.171.797h5.784c1.2 0 2.16.24 2.856.768.672.528 1.033 1.344 1.033 2.4s-.361 1.848-1.057 2.4c-.672.528-1.632.816-2.856.816h-5.76zm0 7.632h5.928c1.344 0 2.4.264 3.192.84.817.576 1.249 1.465 1.249 2.641 0 1.2-.456 2.088-1.344 2.712-.769.504-1.801.768-3.073.768H6.171z"/></svg></div>
    <div class="btn" data-cmd="italic" title="__L_ITALIC__"><svg viewBox="0 0 22 22"><path fill="currentColor" fill-rule="evenodd" d="M6 20v-1h1.824l4.852-15H11V3h5v1h-1.824L9.324 19H11v1z"/></svg></div>
    <div class="btn" data-cmd="underline" title="__L_UNDERLINE__"><svg viewBox="0 0 22 22"><path fill="currentColor" fill-rule="nonzero" d="M17 2.25a.75.75 0 0 1 .75.75v8a6.75 6.75 0 1 1-13.5 0V3a.75.75 0 0 1 1.5 0v8a5.25 5.25 0 0 0 10.5 0V3a.75.75 0 0 1 .75-.75M4.5 19h13a.5.5 0 1 1 0 1h-13a.5.5 0 1 1 0-1"/></svg></div>
    <div class="btn" data-cmd="strikeThrough" title="__L_STRIKETHROUGH__"><svg viewBox="0 0 22 22"><path fill="currentColor" fill-rule="evenodd" d="M18 11.999h-2.045c1.003.815 1.543 1.877 1.543 3.22 0 1.479-.608 2.668-1.801 3.541q-1.718 1.237-4.559 1.237c-1.918 0-3.438-.461-4.537-1.358-1.263-1.043-1.964-2.62-2.104-4.706H5.9c.163 1.625.701 2.838 1.637 3.639.841.703 2.034 1.067 3.577 1.067 1.473 0 2.666-.316 3.578-.898.888-.606 1.356-1.431 1.356-2.449 0-1.189-.584-2.111-1.707-2.765-.251-.152-.654-.332-1.17-.528H4a.5.5 0 0 1 0-1h6.034c-1.61-.489-2.703-.889-3.199-1.189-1.286-.752-1.918-1.843-1.918-3.25 0-1.504.585-2.644 1.801-3.444C7.794 2.364 9.197 2 10.88 2q2.736 0 4.35 1.383c1.099.921 1.73 2.28 1.87 4.074h-1.426c-.187-1.358-.678-2.377-1.473-3.08s-1.918-1.043-3.367-1.043c-1.357 0-2.409.243-3.181.728-.888.533-1.309 1.358-1.309 2.449 0 .971.514 1.723 1.567 2.305.491.242 1.566.63 3.203 1.115 1.317.391 2.333.74 3.118 1.068H18a.5.5 0 0 1 0 1"/></svg></div>
    <div class="btn" id="foreBtn" title="__L_FORECOLOR__"><span style="display:flex;flex-direction:column;align-items:center;line-height:1"><svg viewBox="0 0 22 22" style="width:18px;height:18px"><path fill="currentColor" fill-rule="evenodd" d="M10.292 3h1.584l6.292 15.708h-1.474l-1.826-4.686H7.3l-1.826 4.686H4zM7.74 12.878h6.688l-3.3-8.426h-.066z"/></svg><span id="foreBar" style="width:16px;height:3px;background:var(--brand,#2777F8);border-radius:2px;margin-top:2px"></span></span></div>
    <div class="btn" id="backBtn" title="__L_BACK_COLOR__"><svg viewBox="0 0 22 22"><path fill="currentColor" fill-rule="evenodd" d="M17.93 18.517c-.828 0-1.5-.64-1.5-1.429s1.5-3.57 1.5-3.57 1.5 2.781 1.5 3.57c0 .79-.67 1.43-1.5 1.43m-7.858.95c-.39.39-1.024.39-1.415 0l-6.364-6.365a1 1 0 0 1 0-1.414l4.941-4.94-2.882-2.883a.505.505 0 0 1 .007-.714.506.506 0 0 1 .715-.007l2.881 2.882 1.411-1.41a1 1 0 0 1 1.415 0l6.364 6.363a1 1 0 0 1 0 1.414zM10.067 5.33 8.663 6.733l2.48 2.48a.506.506 0 0 1-.007.715.505.505 0 0 1-.714.007l-2.48-2.48L2.995 12.4l6.364 6.364 7.071-7.07z"/></svg></div>
    <div class="sep"></div>
    <div class="btn" data-cmd="insertUnorderedList" title="__L_UNORDERED_LIST__"><svg viewBox="0 0 22 22"><path fill="currentColor" fill-rule="evenodd" d="M17.5 12h-10a.5.5 0 0 1 0-1h10a.5.5 0 0 1 0 1m0-6h-10a.5.5 0 0 1 0-1h10a.5.5 0 0 1 0 1m-10 11h10a.5.5 0 0 1 0 1h-10a.5.5 0 0 1 0-1M4 6.5a1 1 0 1 0 0-2 1 1 0 0 0 0 2m0 6a1 1 0 1 0 0-2 1 1 0 0 0 0 2m0 6a1 1 0 1 0 0-2 1 1 0 0 0 0 2"/></svg></div>
    <div class="btn" data-cmd="insertOrderedList" title="__L_ORDERED_LIST__"><svg viewBox="0 0 22 22"><path fill="currentColor" fill-rule="evenodd" d="M19.5 11h-10a.5.5 0 0 1 0-1h10a.5.5 0 0 1 0 1m0-6h-10a.5.5 0 0 1 0-1h10a.5.5 0 0 1 0 1M2 19v-1h2v-1h1v2H2m1-3H2v-1h3v1H4v1H3zm-1-4h1v-1h1v1h1v1H2zm0-2V9h3v2H4v-1zm0-4h1V4H2V3h2v3h1v1H2zm7.5 10h10a.5.5 0 0 1 0 1h-10a.5.5 0 0 1 0-1"/></svg></div>
    <div class="sep"></div>
    <div class="btn" id="linkBtn" title="__L_LINK__"><svg viewBox="0 0 22 22"><path fill="currentColor" fill-rule="nonzero" d="M9.5 5.5v1H6a4.5 4.5 0 0 0 0 9h3.5v1H6a5.5 5.5 0 0 1 0-11zm6.5 0a5.5 5.5 0 0 1 0 11h-3.5v-1H16a4.5 4.5 0 1 0 0-9h-3.5v-1zm-.5 5v1h-9v-1z"/></svg></div>
    <div class="btn" data-cmd="removeFormat" title="__L_REMOVE_FORMAT__"><svg viewBox="0 0 22 22"><path fill="currentColor" fill-rule="evenodd" d="M19.539 19.039a.5.5 0 0 1-.5.5h-15a.5.5 0 0 1 0-1h3.875L3.34 13.966c-.44-.44-.456-1.135-.037-1.555l9.107-9.107c.419-.42 1.116-.403 1.555.037l4.777 4.777c.439.439.456 1.135.037 1.555l-8.867 8.866h9.126a.5.5 0 0 1 .5.5M13.193 3.955l-9.194 9.194 4.947 4.946 9.193-9.193z"/></svg></div>
  </div>
  <div class="pop" id="forePop"></div>
  <div class="pop" id="backPop"></div>
  <div class="pop" id="linkPop" style="width:280px;flex-direction:column;align-items:stretch;gap:8px">
    <input id="linkInput" type="text" placeholder="__L_LINK_PLACEHOLDER__"
           style="height:34px;padding:0 10px;border:1px solid var(--input-border,#DCE2E8);border-radius:6px;font-size:13px;outline:none;background:var(--surface,#fff);color:var(--text-main,#1A2734);-webkit-user-select:text;user-select:text">
    <div style="display:flex;gap:8px;justify-content:flex-end">
      <div class="lbtn" id="linkCancel" style="padding:6px 14px;border:1px solid var(--input-border,#DCE2E8);border-radius:6px;cursor:pointer;font-size:13px">__L_CANCEL__</div>
      <div class="lbtn" id="linkOk" style="padding:6px 14px;background:var(--brand,#2777F8);color:var(--on-brand,#fff);border-radius:6px;cursor:pointer;font-size:13px">__L_OK__</div>
    </div>
  </div>
  <div class="quote" id="quote"></div>
  <div class="ed" id="ed" contenteditable="true" data-ph="__L_CONTENT_PLACEHOLDER__"></div>
  <div class="ft">
    <div class="tip"><svg viewBox="0 0 20 20"><path fill="currentColor" fill-rule="nonzero" d="M10 2.5a7.5 7.5 0 1 1 0 15 7.5 7.5 0 0 1 0-15m0 2a5.5 5.5 0 1 0 0 11 5.5 5.5 0 0 0 0-11m0 4a1 1 0 0 1 1 1v4a1 1 0 1 1-2 0v-4a1 1 0 0 1 1-1m0-3a1 1 0 1 1 0 2 1 1 0 0 1 0-2"/></svg><span>__L_RICH_TEXT_TIP__</span></div>
    <div class="sp"></div>
    <div class="b cancel" onclick="API.cancel()">__L_CANCEL__</div>
    <div class="b save" onclick="API.save()">__L_SAVE__</div>
  </div>
</div>
<script>
  var ed = document.getElementById('ed');
  var COLORS = ['#1A2734','#FF3B30','#FF9500','#FFCC00','#34C759','#2777F8','#AF52DE','#8E8E93'];

  try { document.execCommand('styleWithCSS', false, true); } catch(e){}

  // 选区保存/恢复：弹层操作前后选区可能丢失，统一手动保存恢复，保证命令作用到选中文字
  var savedRange=null;
  function saveSel(){ var s=window.getSelection(); if(s && s.rangeCount){ savedRange=s.getRangeAt(0).cloneRange(); } }
  function restoreSel(){ if(savedRange){ var s=window.getSelection(); s.removeAllRanges(); s.addRange(savedRange); } ed.focus(); }
  document.addEventListener('selectionchange', function(){
    var s=window.getSelection();
    if(s && s.rangeCount && ed.contains(s.anchorNode)) savedRange=s.getRangeAt(0).cloneRange();
  });

  function exec(cmd){ ed.focus(); document.execCommand(cmd,false,null); refresh(); }

  var tb = document.getElementById('tb');
  // 关键：按下工具栏时阻止默认行为，避免编辑区失焦、选区被清空，execCommand 才能作用到选中文字
  tb.addEventListener('mousedown', function(e){ e.preventDefault(); });
  tb.addEventListener('click', function(e){
    var btn = e.target.closest('.btn'); if(!btn) return;
    var cmd = btn.dataset.cmd; if(cmd) exec(cmd);
  });

  // 颜色弹层
  function buildPop(pop, apply){
    pop.innerHTML='';
    COLORS.forEach(function(c){
      var s=document.createElement('div'); s.className='sw'; s.style.background=c;
      s.onclick=function(){ restoreSel(); apply(c); pop.classList.remove('show'); refresh(); };
      pop.appendChild(s);
    });
  }
  var forePop=document.getElementById('forePop'), backPop=document.getElementById('backPop');
  [forePop,backPop].forEach(function(p){ p.addEventListener('mousedown', function(e){ if(e.target.tagName!=='INPUT') e.preventDefault(); }); });
  buildPop(forePop,function(c){ document.execCommand('foreColor',false,c); document.getElementById('foreBar').style.background=c; });
  buildPop(backPop,function(c){ if(!document.execCommand('hiliteColor',false,c)) document.execCommand('backColor',false,c); });
  function toggle(pop, btn){
    var open = pop.classList.contains('show');
    forePop.classList.remove('show'); backPop.classList.remove('show'); linkPop.classList.remove('show');
    if(!open){ saveSel(); var r=btn.getBoundingClientRect(); pop.style.left=r.left+'px'; pop.style.top=(r.bottom+4)+'px'; pop.classList.add('show'); }
  }
  document.getElementById('foreBtn').onclick=function(){ toggle(forePop,this); };
  document.getElementById('backBtn').onclick=function(){ toggle(backPop,this); };

  // 链接（宿主 WebView 无内置 prompt，改用页内输入弹层）
  var linkPop=document.getElementById('linkPop'), linkInput=document.getElementById('linkInput');
  linkPop.addEventListener('mousedown', function(e){ if(e.target.tagName!=='INPUT') e.preventDefault(); });
  document.getElementById('linkBtn').onclick=function(){
    forePop.classList.remove('show'); backPop.classList.remove('show');
    var open=linkPop.classList.contains('show');
    if(open){ linkPop.classList.remove('show'); return; }
    saveSel(); linkInput.value='https://';
    var r=this.getBoundingClientRect();
    linkPop.style.left=Math.max(8,r.left-120)+'px'; linkPop.style.top=(r.bottom+4)+'px'; linkPop.classList.add('show');
    setTimeout(function(){ linkInput.focus(); linkInput.select(); }, 30);
  };
  function applyLink(){
    var url=linkInput.value.trim(); linkPop.classList.remove('show');
    if(url){ restoreSel(); document.execCommand('createLink',false,url); refresh(); }
  }
  document.getElementById('linkOk').onclick=applyLink;
  document.getElementById('linkCancel').onclick=function(){ linkPop.classList.remove('show'); };
  linkInput.addEventListener('keydown', function(e){ if(e.key==='Enter'){ e.preventDefault(); applyLink(); } });

  document.addEventListener('click', function(e){
    if(!e.target.closest('#forePop,#backPop,#foreBtn,#backBtn')){ forePop.classList.remove('show'); backPop.classList.remove('show'); }
    if(!e.target.closest('#linkPop,#linkBtn')){ linkPop.classList.remove('show'); }
  });

  // contenteditable 内的链接默认只会移动光标，不会导航；单击时交给原生层在外部打开。
  ed.addEventListener('click', function(e){
    var target=e.target;
    var link=target && target.closest ? target.closest('a') : null;
    if(!link) return;
    e.preventDefault();
    e.stopPropagation();
    var url=link.href || link.getAttribute('href') || '';
    if(url){ window.webkit.messageHandlers.remark.postMessage({type:'openLink', url:url}); }
  });

  // 高亮当前激活的格式
  function refresh(){
    ['bold','italic','underline','strikeThrough'].forEach(function(c){
      var b=document.querySelector('.btn[data-cmd="'+c+'"]'); if(!b) return;
      try{ b.classList.toggle('on', document.queryCommandState(c)); }catch(e){}
    });
  }
  document.addEventListener('selectionchange', refresh);

  // ESC 关闭
  document.addEventListener('keydown', function(e){ if(e.key==='Escape') API.cancel(); });

  // ========== Markdown 互转 ==========
  function htmlToMd(node){
    var md='';
    node.childNodes.forEach(function(n){
      if(n.nodeType===3){ md+=n.textContent; return; }
      if(n.nodeType!==1) return;
      var tag=n.tagName.toLowerCase(), inner=htmlToMd(n);
      switch(tag){
        case 'b': case 'strong': md+= inner.trim()? '**'+inner+'**' : inner; break;
        case 'i': case 'em': md+= inner.trim()? '*'+inner+'*' : inner; break;
        case 'u': md+='<u>'+inner+'</u>'; break;
        case 's': case 'strike': case 'del': md+= inner.trim()? '~~'+inner+'~~' : inner; break;
        case 'a': md+='['+inner+']('+(n.getAttribute('href')||'')+')'; break;
        case 'br': md+='\n'; break;
        case 'hr': md+='\n---\n'; break;
        case 'ul': n.querySelectorAll(':scope>li').forEach(function(li){ md+='- '+htmlToMd(li).trim()+'\n'; }); break;
        case 'ol': var i=1; n.querySelectorAll(':scope>li').forEach(function(li){ md+=(i++)+'. '+htmlToMd(li).trim()+'\n'; }); break;
        case 'li': md+=inner; break;
        case 'div': case 'p': md+= inner + (inner.endsWith('\n')?'':'\n'); break;
        case 'span': case 'font':
          var style=n.getAttribute('style')||'';
          var col=n.getAttribute('color'); if(col) style='color:'+col+';'+style;
          md+= /color|background/.test(style)? '<span style="'+style+'">'+inner+'</span>' : inner;
          break;
        default: md+=inner;
      }
    });
    return md;
  }
  function inlineMd(t){
    t=t.replace(/&/g,'&amp;').replace(/</g,'&lt;');
    t=t.replace(/\*\*([^*]+)\*\*/g,'<b>$1</b>');
    t=t.replace(/(^|[^*])\*([^*\n]+)\*/g,'$1<i>$2</i>');
    t=t.replace(/~~([^~]+)~~/g,'<s>$1</s>');
    t=t.replace(/\[([^\]]+)\]\(([^)]+)\)/g,'<a href="$2">$1</a>');
    return t;
  }
  function mdToHtml(md){
    if(!md) return '';
    var lines=md.split('\n'), html='', listType=null;
    lines.forEach(function(line){
      var ol=line.match(/^\s*\d+\.\s+(.*)/), ul=line.match(/^\s*[-*]\s+(.*)/);
      if(ul){ if(listType!=='ul'){ if(listType)html+='</'+listType+'>'; html+='<ul>'; listType='ul'; } html+='<li>'+inlineMd(ul[1])+'</li>'; return; }
      if(ol){ if(listType!=='ol'){ if(listType)html+='</'+listType+'>'; html+='<ol>'; listType='ol'; } html+='<li>'+inlineMd(ol[1])+'</li>'; return; }
      if(listType){ html+='</'+listType+'>'; listType=null; }
      if(line.trim()==='---'){ html+='<hr>'; return; }
      if(line.trim()===''){ html+='<div><br></div>'; return; }
      html+='<div>'+inlineMd(line)+'</div>';
    });
    if(listType) html+='</'+listType+'>';
    return html;
  }

  // 内容是否包含富文本标签（含则按 HTML 原样载入，保留全部样式）
  function looksHtml(s){ return /<\/?(div|p|span|b|strong|i|em|u|s|strike|del|a|ul|ol|li|br|hr|font|h[1-6]|table|tr|td|img)\b/i.test(s); }

  // 与宿主通信
  window.__configure=function(cfg){
    if(cfg.title){ document.querySelector('.hd .title').textContent = cfg.title; }
    if(cfg.placeholder){ ed.setAttribute('data-ph', cfg.placeholder); }
    var q=document.getElementById('quote');
    if(cfg.quote){ q.textContent = cfg.quote; q.classList.add('show'); }
    else { q.classList.remove('show'); }
  };
  function clean(h){
    var d=new DOMParser().parseFromString(h,'text/html').body;
    d.querySelectorAll('script,iframe,frame,frameset,object,embed,base,meta,link,form,svg,math,template').forEach(function(n){ n.remove(); });
    d.querySelectorAll('*').forEach(function(n){
      Array.prototype.slice.call(n.attributes).forEach(function(a){
        var nm=a.name.toLowerCase(), v=(a.value||'').replace(/[\s\u0000-\u001f]/g,'');
        if(nm.indexOf('on')===0 || ((nm==='href'||nm==='src'||nm==='action'||nm==='formaction'||nm==='xlink:href') && /^(javascript|vbscript):/i.test(v))) n.removeAttribute(a.name);
      });
    });
    return d.innerHTML;
  }
  window.__setContent=function(s){
    if(looksHtml(s)){ ed.innerHTML=clean(s); }                 // 富文本备注：去除脚本后载入，样式保留
    else if(s.indexOf('\n')>=0 || /[*_~`#>-]/.test(s)){ ed.innerHTML=clean(mdToHtml(s)); }  // 纯 Markdown：还原
    else { ed.innerHTML=clean(mdToHtml(s)); }
    setTimeout(function(){ ed.focus(); }, 50);
  };
  var API={
    // 直接保存富文本 HTML，保证样式无损（与 115 网页备注一致）；空内容存空串
    save:function(){
      var html = ed.innerHTML.trim();
      if(html==='<br>' || html==='<div><br></div>') html='';
      window.webkit.messageHandlers.remark.postMessage({type:'save', content:html});
    },
    cancel:function(){ window.webkit.messageHandlers.remark.postMessage({type:'cancel'}); }
  };
  window.API=API;
</script>
</body></html>
""";

    /// <summary>
    /// Returns no script for the WebKitMessageHandler channel, where window.webkit is supplied by
    /// the host itself. For every other channel value it returns BridgeShim, so the page's
    /// postMessage calls are routed to WebView2. A caller that gets null has nothing to inject.
    /// </summary>
    internal static string ShimFor(Platform.Web.WebMessageChannel channel) =>
        channel == Platform.Web.WebMessageChannel.WebKitMessageHandler ? null : BridgeShim;

    /// <summary>把当前主题颜色写成 <c>--token</c> 的 CSS 变量覆盖段插入 <c>:root</c>，让亮暗主题生效。</summary>
    internal static string Build(IReadOnlyDictionary<string, string> colors)
    {
        // A null dictionary throws ArgumentNullException here, before any part of the page is
        // built.
        ArgumentNullException.ThrowIfNull(colors);
        // The declarations are wrapped in a :root rule so they become custom properties for the
        // whole document. The template's var(--name,#fallback) uses then resolve against these
        // values instead of their built-in defaults.
        var sb = new StringBuilder(":root{");
        // Only the names listed in ThemeVariables are emitted. Entries in colors with any other
        // key are ignored, and keys must match exactly because both dictionaries are looked up by
        // key.
        foreach (var key in ThemeVariables.Keys)
        {
            // Missing, empty or whitespace-only values are skipped, so that variable stays
            // undefined and the template's inline fallback colour applies instead. For example,
            // {"--brand":"#2777F8","--surface":" "} yields :root{--brand:#2777F8;}. An empty
            // dictionary yields :root{}, which leaves every fallback in effect.
            if (colors.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                sb.Append(key).Append(':').Append(value).Append(';');
        }
        // Closes the rule even when nothing was appended, so the style slot always receives a
        // syntactically complete block.
        sb.Append('}');
        // Each Replace is ordinal and substitutes every occurrence. __L_CANCEL__ appears twice in
        // the template, and both copies get the same text. The style marker sits inside the
        // <style> element, so the :root block lands ahead of the rules that read the variables. No
        // marker is a substring of another, so the order of the chain does not change the result.
        return RemarkEditorHtml.Template.Replace("/*__X115_VARS__*/", sb.ToString(), StringComparison.Ordinal)
            .Replace("__L_UNDO__", Attr(L.T("撤销")), StringComparison.Ordinal)
            .Replace("__L_REDO__", Attr(L.T("重做")), StringComparison.Ordinal)
            .Replace("__L_BOLD__", Attr(L.T("加粗")), StringComparison.Ordinal)
            .Replace("__L_ITALIC__", Attr(L.T("斜体")), StringComparison.Ordinal)
            .Replace("__L_UNDERLINE__", Attr(L.T("下划线")), StringComparison.Ordinal)
            .Replace("__L_STRIKETHROUGH__", Attr(L.T("删除线")), StringComparison.Ordinal)
            .Replace("__L_FORECOLOR__", Attr(L.T("文字颜色")), StringComparison.Ordinal)
            .Replace("__L_UNORDERED_LIST__", Attr(L.T("无序列表")), StringComparison.Ordinal)
            .Replace("__L_ORDERED_LIST__", Attr(L.T("有序列表")), StringComparison.Ordinal)
            .Replace("__L_BACK_COLOR__", Attr(L.T("背景色")), StringComparison.Ordinal)
            .Replace("__L_LINK_PLACEHOLDER__", Attr(L.T("输入链接地址，如 https://…")), StringComparison.Ordinal)
            .Replace("__L_LINK__", Attr(L.T("链接")), StringComparison.Ordinal)
            .Replace("__L_CONTENT_PLACEHOLDER__", Attr(L.T("输入备注内容…")), StringComparison.Ordinal)
            .Replace("__L_REMOVE_FORMAT__", Attr(L.T("清除格式")), StringComparison.Ordinal)
            .Replace("__L_TITLE__", Attr(L.T("编辑备注")), StringComparison.Ordinal)
            .Replace("__L_ESC_CLOSE__", Attr(L.T("按ESC关闭")), StringComparison.Ordinal)
            .Replace("__L_RICH_TEXT_TIP__", Attr(L.T("支持富文本格式")), StringComparison.Ordinal)
            .Replace("__L_CANCEL__", Attr(L.T("取消")), StringComparison.Ordinal)
            .Replace("__L_OK__", Attr(L.T("确定")), StringComparison.Ordinal)
            .Replace("__L_SAVE__", Attr(L.T("保存")), StringComparison.Ordinal);
    }

    /// <summary>
    /// The localized strings are placed both inside attribute values such as title="…" and
    /// placeholder="…" and inside element text. HTML-encoding keeps quotes, ampersands and angle
    /// brackets in a translation from ending the attribute or opening a tag.
    /// </summary>
    private static string Attr(string text) => WebUtility.HtmlEncode(text);

    /// <summary>标题/占位符/原文摘要通过此脚本推送进来（JSON 编码防注入）。</summary>
    internal static string ConfigureScript(string title, string placeholder, string quote) =>
        $"window.__configure({{title:{Json(title)},placeholder:{Json(placeholder)},quote:{Json(quote)}}})";

    /// <summary>打开时回填已有备注（HTML 原样载入，Markdown 转 HTML 展示）。</summary>
    internal static string SetContentScript(string content) =>
        $"window.__setContent({Json(content)})";

    /// <summary>主题切换时更新 CSS 变量，变量名/槽位与 <see cref="ThemeVariables"/> 保持一致。</summary>
    internal static string ThemeScript(IReadOnlyDictionary<string, string> colors)
    {
        // Like Build, a null dictionary is rejected before anything is generated.
        ArgumentNullException.ThrowIfNull(colors);
        // Unlike Build, there is no :root wrapper. The declarations are used as the inline style
        // of the <html> element, where they override the :root rule that Build placed in the
        // stylesheet.
        var sb = new StringBuilder();
        // Same filtering as Build: only ThemeVariables names with a non-blank value are written.
        // This keeps the live update consistent with the initial page.
        foreach (var key in ThemeVariables.Keys)
        {
            // A blank or missing value drops that variable from the inline style. The page then
            // falls back to the value Build baked into :root, or to the template default if Build
            // skipped it too.
            if (colors.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                sb.Append(key).Append(':').Append(value).Append(';');
        }
        // Assigning cssText replaces the whole inline style rather than merging into it, so each
        // call states the complete theme. For example, {"--brand":"#fff"} yields
        // document.documentElement.style.cssText="--brand:#fff;", encoded by Json. That assignment
        // clears any variable a previous call had set but this one omits.
        return "document.documentElement.style.cssText=" + Json(sb.ToString());
    }

    /// <summary>
    /// JsonSerializer turns the string into a quoted and escaped JSON string literal, which is also
    /// a valid JavaScript string literal. Text from the host therefore cannot end the literal and
    /// inject script into the generated calls. A null argument becomes the bare literal null. For
    /// example, ConfigureScript("T", null, "") produces
    /// window.__configure({title:"T",placeholder:null,quote:""}). In the page, null and "" are
    /// falsy, so the placeholder is left unchanged and the quote box is hidden.
    /// </summary>
    private static string Json(string value) => System.Text.Json.JsonSerializer.Serialize(value);

    /// <summary>
    /// The keys are the CSS custom-property names that Build and ThemeScript look up in the colors
    /// dictionary and emit, and every one of them is read by the template's var() uses. Each key is
    /// paired with a string such as "X115.Surface". Adding a key here makes both methods emit it,
    /// but the page only changes if a template rule references that variable.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> ThemeVariables =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["--surface"] = "X115.Surface",
            ["--surface-elevated"] = "X115.SurfaceElevated",
            ["--text-main"] = "X115.TextMain",
            ["--text-sub"] = "X115.TextSub",
            ["--text-muted"] = "X115.TextMuted",
            ["--placeholder"] = "X115.Placeholder",
            ["--toolbar-bg"] = "X115.SearchBg",
            ["--hairline"] = "X115.Hairline",
            ["--divider"] = "X115.Divider",
            ["--input-border"] = "X115.InputBorder",
            ["--brand"] = "X115.Brand",
            ["--brand-hover"] = "X115.BrandHover",
            ["--on-brand"] = "X115.OnBrand",
            ["--btn-hover-bg"] = "X115.BtnHoverBg",
            ["--active-bg"] = "X115.ActiveBg",
        };
}
