/*
 * Tests Ai against a local HTTP listener instead of a real service. Fake binds a free loopback
 * port and records each request's path, Authorization header and body in Got. It answers with a
 * fixed status and body, or never answers when hang is set. The tests cover request shape, error
 * text for several failure replies, timeout, and Batch's filtering, cap, cancel, shared prompt and
 * Markdown layout, using the two-trigger script from CoreTests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace War3MapCheck.Tests
{
    public class AiTests
    {
        // 127.0.0.1 上的假服务：记下每个请求（路径、Authorization、正文），回测试想要的
        sealed class Fake : IDisposable
        {
            readonly HttpListener _l = new HttpListener();
            readonly int _status; readonly string _reply; readonly bool _hang;
            public readonly string Url;
            /// <summary>
            /// Each entry is {path, Authorization or null, body}, added under a lock from the
            /// listener thread.
            /// </summary>
            public readonly List<string[]> Got = new List<string[]>();
            public Fake(int status, string reply, bool hang = false)
            {
                _status = status; _reply = reply; _hang = hang;
                // Binding port 0 lets the OS choose a free port, which is then released for
                // HttpListener to use.
                var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
                int port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                _l.Prefixes.Add(Url); _l.Start();
                // A background thread does not keep the test process alive.
                new Thread(Loop) { IsBackground = true }.Start();
            }
            void Loop()
            {
                while (true)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose aborts the listener, which ends the loop.
                    try { c = _l.GetContext(); } catch { return; }
                    string body; using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                    lock (Got) Got.Add(new[] { c.Request.Url.AbsolutePath, c.Request.Headers["Authorization"], body });
                    // With hang set, the response is left open and the loop waits for the next
                    // request, so the client only gives up through its own timeout.
                    if (_hang) continue;
                    byte[] b = Encoding.UTF8.GetBytes(_reply);
                    c.Response.StatusCode = _status; c.Response.ContentType = "application/json";
                    c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
                }
            }
            /// <summary>
            /// BaseUrl ends in "v1/", so Chat should post to "/v1/chat/completions". Timeout 10
            /// keeps a stuck test short.
            /// </summary>
            public AiConfig Cfg() { return new AiConfig { Provider = "自定义", BaseUrl = Url + "v1/", Model = "m1", ApiKey = "k1", Timeout = 10 }; }
            public void Dispose() { try { _l.Abort(); } catch { } }
        }

        static string Ok(string content)
        {
            // This is the smallest reply Chat accepts: choices[0].message.content.
            return new JavaScriptSerializer().Serialize(new { choices = new[] { new { message = new { role = "assistant", content } } } });
        }

        static JSource Src() { return new JSource { Path = "/tmp/测试图.j", Lines = CoreTests.Script.Replace("\r\n", "\n").Split('\n') }; }

        [Fact]
        public void ChatPostsModelMessagesAndKeyAndReturnsContent()
        {
            using (var f = new Fake(200, Ok("说明文字")))
            {
                var cfg = f.Cfg(); string err;
                // The first call sends key k1 and the second an empty key, so Got[0] carries
                // "Bearer k1" and Got[1] has no Authorization header.
                Assert.Equal("说明文字", Ai.Chat(cfg, "系统", "用户话", out err));
                cfg.ApiKey = "";
                Assert.NotNull(Ai.Chat(cfg, "系统", "用户话", out err));
                Assert.Equal("/v1/chat/completions", f.Got[0][0]);
                Assert.Equal("Bearer k1", f.Got[0][1]);
                Assert.Null(f.Got[1][1]);
                var body = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(f.Got[0][2]);
                Assert.Equal("m1", body["model"]);
                var msgs = (object[])body["messages"];
                var sys = (Dictionary<string, object>)msgs[0]; var user = (Dictionary<string, object>)msgs[1];
                Assert.Equal("system", sys["role"]); Assert.Equal("系统", sys["content"]);
                Assert.Equal("user", user["role"]); Assert.Equal("用户话", user["content"]);
            }
        }

        /// <summary>
        /// Three failure shapes are tested. A 401 with a nested error.message. A 200 with empty
        /// choices, whose reason falls back to the raw body containing "x". A non-JSON 502 page,
        /// whose reason is the body snippet.
        /// </summary>
        [Theory]
        [InlineData(401, "{\"error\":{\"message\":\"密钥不对\",\"type\":\"invalid_request_error\"}}", "401", "密钥不对")]
        [InlineData(200, "{\"id\":\"x\",\"choices\":[]}", "没有内容", "x")]
        [InlineData(502, "<html>bad gateway</html>", "502", "bad gateway")]
        public void ChatFailureGivesNullAndReason(int status, string reply, string want1, string want2)
        {
            using (var f = new Fake(status, reply))
            {
                string err;
                Assert.Null(Ai.Chat(f.Cfg(), "s", "u", out err));
                Assert.Contains(want1, err); Assert.Contains(want2, err);
            }
        }

        [Fact]
        public void ChatTimesOut()
        {
            using (var f = new Fake(200, "", hang: true))
            {
                // One second against a hanging server. The 8-second limit leaves slack while still
                // showing the timeout took effect.
                var cfg = f.Cfg(); cfg.Timeout = 1; string err;
                var sw = Stopwatch.StartNew();
                Assert.Null(Ai.Chat(cfg, "s", "u", out err));
                Assert.True(sw.Elapsed.TotalSeconds < 8, "took " + sw.Elapsed);
                Assert.Contains("超时", err);
            }
        }

        [Fact]
        public void BatchOnlyAbilAsksOnceWithSharedPrompt()
        {
            var src = Src(); var all = JFromCreate.Extract(src.Lines); var funcs = JFromCreate.FuncIndex(src.Lines);
            // Only the first of the two triggers references an ability, so onlyAbil leaves exactly
            // one request.
            Assert.Equal(2, all.Count);
            // The reply contains "## 小标题" to check that it is demoted and not read as a new
            // section.
            using (var f = new Fake(200, Ok("## 小标题\n回答A")))
            {
                var cfg = f.Cfg(); cfg.Extra = "按手册口吻";
                var calls = new List<string>();
                string md = Ai.Batch(cfg, src, all, funcs, "测试图", true, -1,
                    delegate (int d, int n, string title) { calls.Add(d + "/" + n + " " + title); }, delegate { return false; });
                Assert.StartsWith("# ", md);
                Assert.Single(f.Got);
                Assert.Equal(new[] { "1/1 " + Render.Title(all[0], funcs, src) }, calls);
                // 回复里的「## 」不能被当成新的一段
                Assert.Equal(2, md.Split(new[] { "\r\n## " }, StringSplitOptions.None).Length);
                Assert.Contains("\r\n## " + Render.Title(all[0], funcs, src) + "\r\n", md);
                Assert.Contains("回答A", md);
                // Every line break in the report is \r\n, including the ones that came from the
                // reply's \n.
                Assert.DoesNotContain("\n", md.Replace("\r\n", ""));
                var msgs = (object[])((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(f.Got[0][2]))["messages"];
                string sys = (string)((Dictionary<string, object>)msgs[0])["content"];
                // The sent system prompt must be exactly SystemPrompt(cfg), including Extra at the
                // end.
                Assert.Equal(Ai.SystemPrompt(cfg), sys);
                Assert.EndsWith("\n按手册口吻", sys);
                Assert.Contains("【数值与公式】", sys);
            }
        }

        [Fact]
        public void BatchHonoursMaxAndWritesFailureReason()
        {
            var src = Src(); var all = JFromCreate.Extract(src.Lines); var funcs = JFromCreate.FuncIndex(src.Lines);
            using (var f = new Fake(401, "{\"error\":{\"message\":\"密钥不对\",\"type\":\"invalid_request_error\"}}"))
            {
                // max 1 with onlyAbil off picks the first trigger; null progress and cancel are
                // allowed. The 401 still gets a section, with the status and message in it.
                string md = Ai.Batch(f.Cfg(), src, all, funcs, "测试图", false, 1, null, null);
                Assert.Single(f.Got);
                Assert.Equal(2, md.Split(new[] { "\r\n## " }, StringSplitOptions.None).Length);
                Assert.Contains("401", md); Assert.Contains("密钥不对", md);
            }
        }

        [Fact]
        public void BatchCancelledMakesNoRequest()
        {
            var src = Src(); var all = JFromCreate.Extract(src.Lines); var funcs = JFromCreate.FuncIndex(src.Lines);
            using (var f = new Fake(200, Ok("x")))
            {
                int progress = 0;
                string md = Ai.Batch(f.Cfg(), src, all, funcs, "测试图", false, -1,
                    delegate { progress++; }, delegate { return true; });
                Assert.StartsWith("# ", md);
                Assert.Empty(f.Got); Assert.Equal(0, progress);
                Assert.DoesNotContain("\r\n## ", md);
            }
        }

        [Fact]
        public void BuildUserHasMapNameAndRenderTextButNoJass()
        {
            var src = Src(); var all = JFromCreate.Extract(src.Lines); var funcs = JFromCreate.FuncIndex(src.Lines);
            // The user message must contain the rendered text unchanged and no raw JASS keywords.
            string u = Ai.BuildUser("测试图", all[0], funcs, src);
            Assert.Contains("测试图", u);
            Assert.Contains(Render.Trigger(all[0], funcs, src, 0, true), u);
            Assert.DoesNotContain("call ", u);
            Assert.DoesNotContain("function ", u);
        }
    }
}
