/*
 * Holds a self-contained HTML page whose script defines window.__render, plus helpers that build
 * the script calls which feed Markdown into it; the page must be loaded and __render defined
 * before those calls can run. __render splits the text into lines and tests each line in a fixed
 * order: code fence, heading, rule, quote (parsed recursively), table, list, blank line, and
 * finally paragraph text. Inline rules first replace code spans and link or image URLs with
 * control-character placeholders, so that HTML escaping and emphasis rules cannot alter them, and
 * restore them afterwards. URLs starting with javascript:, vbscript: or data: become '#', except
 * data:image png/gif/jpeg/webp for images.
 */
using System.Text.Json;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>
/// Markdown 原生富文本预览：宿主把 Markdown 源文本经 RenderScript 灌入这张壳页，
/// 壳内 JS 把它渲染成 HTML。
/// 用一份轻量、无依赖的解析器覆盖日常子集：
/// 标题 / 段落 / 加粗 / 斜体 / 删除线 / 行内代码 / 代码块 / 引用 / 无序·有序·任务列表
/// / 分割线 / 表格 / 链接 / 图片。配色跟随系统深色。
/// </summary>
public static class MarkdownPreviewHtml
{
    /// <summary>富文本预览上限 20 MiB（1 MiB = 1024 * 1024）。</summary>
    public const long RichTextLimitBytes = 20 * 1024 * 1024;

    /// <summary>是否为 Markdown 原文件（.md / .markdown，忽略大小写）。</summary>
    public static bool IsMarkdown(string? ext) =>
        ext != null && (ext.Equals("md", StringComparison.OrdinalIgnoreCase)
                        || ext.Equals("markdown", StringComparison.OrdinalIgnoreCase));

    /// <summary>把 Markdown 源文本塞进壳页的 JS 调用串（文本经 JSON 转义，防注入）。</summary>
    public static string RenderScript(string? markdown)
    {
        // A null input becomes the empty string, so the page always receives a string. A
        // serialized string is a JSON string literal in double quotes, which is also a valid
        // JavaScript string literal, and the default System.Text.Json encoder escapes quotes,
        // backslashes, control characters and HTML-sensitive characters such as < and >. For
        // example, a newline in "# Hi" followed by a line break is written as the two characters
        // backslash and n, so the whole document stays on one script line.
        var lit = JsonSerializer.Serialize(markdown ?? string.Empty);
        // The result is a bare expression with no trailing semicolon, because GuardedRenderScript
        // places it inside a comma expression "(call,true)", and a semicolon there would be a
        // syntax error. Each call replaces the whole content of #root, so repeated calls re-render
        // the full document rather than appending to it.
        return "window.__render(" + lit + ")";
    }

    /// <summary>带存在性守卫的灌入脚本：壳页未就绪时脚本结果为 false，否则为 true。</summary>
    public static string GuardedRenderScript(string? markdown) =>
        "(typeof window.__render===\"function\")?(" + RenderScript(markdown) + ",true):false";

    /// <summary>壳页 HTML。</summary>
    public static string Shell => ShellText;

    /// <summary>
    /// 壳页：Markdown 解析器（JS）+ 极简排版样式。深色模式跟随系统。
    /// 解析器只支持日常子集；无第三方库、无网络依赖。
    /// </summary>
    private const string ShellText = """
        <!DOCTYPE html><html><head><meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <style>
          :root { color-scheme: light dark; }
          body { margin:0; padding:28px 36px; font:15px/1.7 -apple-system,"PingFang SC",sans-serif; color:#1f2328; background:#fff;
                 -webkit-text-size-adjust:100%; word-wrap:break-word; }
          h1,h2,h3,h4,h5,h6 { margin:24px 0 12px; font-weight:600; line-height:1.3; }
          h1 { font-size:1.9em; padding-bottom:.3em; border-bottom:1px solid #e1e4e8; }
          h2 { font-size:1.5em; padding-bottom:.3em; border-bottom:1px solid #e1e4e8; }
          h3 { font-size:1.25em; } h4 { font-size:1em; } h5 { font-size:.9em; } h6 { font-size:.85em; color:#6a737d; }
          p { margin:0 0 14px; }
          a { color:#0969da; text-decoration:none; } a:hover { text-decoration:underline; }
          ul,ol { margin:0 0 14px; padding-left:2em; }
          li { margin:4px 0; }
          li > ul, li > ol { margin:4px 0; }
          blockquote { margin:0 0 14px; padding:0 1em; color:#6a737d; border-left:.25em solid #d0d7de; }
          code { font:.88em ui-monospace,SFMono-Regular,Menlo,monospace; background:#f3f4f6; padding:.2em .4em; border-radius:5px; }
          pre { background:#f6f8fa; padding:14px 16px; border-radius:8px; overflow:auto; margin:0 0 14px; }
          pre code { background:none; padding:0; font-size:.85em; line-height:1.5; }
          hr { height:1px; background:#e1e4e8; border:0; margin:20px 0; }
          table { border-collapse:collapse; margin:0 0 14px; display:block; overflow:auto; }
          th,td { border:1px solid #d0d7de; padding:6px 13px; }
          th { background:#f6f8fa; font-weight:600; }
          tr:nth-child(2n) { background:#f6f8fa; }
          img { max-width:100%; }
          input[type=checkbox] { margin-right:6px; }
          .task { list-style:none; margin-left:-1.4em; }
          @media (prefers-color-scheme: dark) {
            body { color:#f5f5f7; background:#1c1c1e; }
            h1, h2 { border-bottom-color:#38383a; }
            h6 { color:#a1a1a6; }
            a { color:#58a6ff; }
            blockquote { color:#a1a1a6; border-left-color:#38383a; }
            code { background:#2c2c2e; }
            pre { background:#2c2c2e; }
            hr { background:#38383a; }
            th, td { border-color:#38383a; }
            th { background:#2c2c2e; }
            tr:nth-child(2n) { background:#262628; }
          }
        </style></head>
        <body><div id="root"></div>
        <script>
          function esc(s){ return s.replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/"/g,'&quot;').replace(/'/g,'&#39;'); }
          function linkUrl(u,img){
            var s=u.replace(/[\u0000-\u0020]/g,'').toLowerCase();
            if(img && /^data:image\/(png|gif|jpeg|webp);/.test(s)) return u;
            return /^(javascript|vbscript|data):/.test(s)?'#':u;
          }
          function inline(t){
            // 行内代码先占位，避免内部被其它规则破坏
            var codes=[]; t=t.replace(/`([^`]+)`/g,function(_,c){ codes.push(c); return '\u0000'+(codes.length-1)+'\u0000'; });
            t=esc(t);
            var urls=[]; function keep(v){ urls.push(v); return '\u0001'+(urls.length-1)+'\u0001'; }
            t=t.replace(/!\[([^\]]*)\]\(([^)\s]+)[^)]*\)/g,function(_,a,u){ return '<img alt="'+keep(a)+'" src="'+keep(linkUrl(u,true))+'">'; });
            t=t.replace(/\[([^\]]+)\]\(([^)\s]+)[^)]*\)/g,function(_,a,u){ return '<a href="'+keep(linkUrl(u,false))+'">'+a+'</a>'; });
            t=t.replace(/\*\*([^*]+)\*\*/g,'<strong>$1</strong>');
            t=t.replace(/__([^_]+)__/g,'<strong>$1</strong>');
            t=t.replace(/(^|[^*])\*([^*\n]+)\*/g,'$1<em>$2</em>');
            t=t.replace(/(^|[^_])_([^_\n]+)_/g,'$1<em>$2</em>');
            t=t.replace(/~~([^~]+)~~/g,'<del>$1</del>');
            t=t.replace(/\u0001(\d+)\u0001/g,function(_,i){ return urls[i]; });
            t=t.replace(/\u0000(\d+)\u0000/g,function(_,i){ return '<code>'+esc(codes[i])+'</code>'; });
            return t;
          }
          function mdToHtml(md){
            md = md.replace(/\r\n?/g,'\n');
            var lines=md.split('\n'), out=[], i=0;
            function flushPara(buf){ if(buf.length){ out.push('<p>'+inline(buf.join(' '))+'</p>'); } }
            var para=[];
            function closePara(){ flushPara(para); para=[]; }
            while(i<lines.length){
              var line=lines[i];
              // 代码块
              var fence=line.match(/^```(.*)$/);
              if(fence){ closePara(); var code=[]; i++;
                while(i<lines.length && !/^```/.test(lines[i])){ code.push(lines[i]); i++; }
                i++; out.push('<pre><code>'+esc(code.join('\n'))+'</code></pre>'); continue; }
              // 标题
              var h=line.match(/^(#{1,6})\s+(.*)$/);
              if(h){ closePara(); out.push('<h'+h[1].length+'>'+inline(h[2])+'</h'+h[1].length+'>'); i++; continue; }
              // 分割线
              if(/^(\s*([-*_])\s*){3,}$/.test(line)){ closePara(); out.push('<hr>'); i++; continue; }
              // 引用
              if(/^>\s?/.test(line)){ closePara(); var q=[];
                while(i<lines.length && /^>\s?/.test(lines[i])){ q.push(lines[i].replace(/^>\s?/,'')); i++; }
                out.push('<blockquote>'+mdToHtml(q.join('\n'))+'</blockquote>'); continue; }
              // 表格
              if(/\|/.test(line) && i+1<lines.length && /^\s*\|?\s*:?-{2,}/.test(lines[i+1])){
                closePara();
                function cells(l){ return l.replace(/^\s*\|/,'').replace(/\|\s*$/,'').split('|').map(function(c){return c.trim();}); }
                var head=cells(line); i+=2; var rows=[];
                while(i<lines.length && /\|/.test(lines[i]) && lines[i].trim()!==''){ rows.push(cells(lines[i])); i++; }
                var th='<tr>'+head.map(function(c){return '<th>'+inline(c)+'</th>';}).join('')+'</tr>';
                var tb=rows.map(function(r){ return '<tr>'+r.map(function(c){return '<td>'+inline(c)+'</td>';}).join('')+'</tr>'; }).join('');
                out.push('<table><thead>'+th+'</thead><tbody>'+tb+'</tbody></table>'); continue;
              }
              // 列表（无序/有序，含任务列表）
              if(/^\s*([-*+]|\d+\.)\s+/.test(line)){ closePara();
                var ordered=/^\s*\d+\.\s+/.test(line), items=[];
                while(i<lines.length && /^\s*([-*+]|\d+\.)\s+/.test(lines[i])){
                  var m=lines[i].replace(/^\s*([-*+]|\d+\.)\s+/,'');
                  var task=m.match(/^\[([ xX])\]\s+(.*)$/);
                  if(task){ items.push('<li class="task"><input type="checkbox" disabled '+(task[1]!==' '?'checked':'')+'>'+inline(task[2])+'</li>'); }
                  else { items.push('<li>'+inline(m)+'</li>'); }
                  i++;
                }
                out.push((ordered?'<ol>':'<ul>')+items.join('')+(ordered?'</ol>':'</ul>')); continue;
              }
              // 空行
              if(line.trim()===''){ closePara(); i++; continue; }
              // 普通段落行
              para.push(line); i++;
            }
            closePara();
            return out.join('\n');
          }
          window.__render=function(md){ document.getElementById('root').innerHTML = mdToHtml(md||''); };
        </script>
        </body></html>
        """;
}
