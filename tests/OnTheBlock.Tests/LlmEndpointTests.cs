using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using LlmStub;
using RaldaLia;
using Xunit;

namespace OnTheBlock.Tests
{
    // The beef job's opp reply (OtbBeefDuel.AskLlmOppReply, the caller's own request and parse) against the local
    // language-model stand-in: through the model path the reply is made from the player's tweet; when the endpoint
    // refuses the key (401) the call maps the error and the caller gets "" and posts its template line instead.
    // It sets the process-wide LLM_BASE_URL/LLM_API_KEY for a moment, so it runs apart from the other tests.
    [CollectionDefinition("LlmEndpoint", DisableParallelization = true)]
    public class LlmEndpointCollection { }

    [Collection("LlmEndpoint")]
    public class LlmEndpointTests
    {
        private static string AskOppReply(string speaker, string gang, string playerTweet)
        {
            MethodInfo m = typeof(OtbBeefDuel).GetMethod("AskLlmOppReply", BindingFlags.NonPublic | BindingFlags.Static);
            return (string)m.Invoke(null, new object[] { speaker, gang, playerTweet, 0 });
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void OppReply_ModelPath_ThenTemplateWhenEndpointRefuses()
        {
            int port = FreePort();
            string oldUrl = PremiumLiveDialog.LlmBaseUrl, oldKey = PremiumLiveDialog.LlmApiKey;
            using (var stub = new StubServer(port, "test-key") { Log = null })
            {
                try
                {
                    PremiumLiveDialog.LlmBaseUrl = "http://127.0.0.1:" + port + "/v1";
                    PremiumLiveDialog.LlmApiKey = "test-key";
                    Assert.True(PremiumLiveDialog.UseOpenAiCompat);

                    string reply = AskOppReply("big mook", "Ballas", "ballas soft fr, pull up on me");
                    Assert.Contains("big mook", reply);
                    Assert.Contains("\"ballas soft fr, pull up on me\"", reply);
                    Assert.Equal(1, stub.Requests);

                    PremiumLiveDialog.LlmApiKey = "wrong-key";
                    var turns = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "role", "user" }, { "content", "yo" } } };
                    Exception ex = Assert.ThrowsAny<Exception>(() => PremiumLiveDialog.CallOpenAiCompatibleSync("", turns, "", 100, 5000));
                    Assert.StartsWith("Invalid LLM_API_KEY", ex.Message);
                    Assert.Equal("", AskOppReply("big mook", "Ballas", "ballas soft fr, pull up on me"));
                    Assert.Equal(1, stub.Requests);

                    // What OtbBeefDuel.FireOppReply posts when the model gave nothing.
                    string template = OtbTweetFallbacks.Pick("opp_grudge", "", "", "", "@YOU", "Ballas", "Ballas", 0);
                    Assert.False(string.IsNullOrWhiteSpace(template));
                    Assert.DoesNotContain("ballas soft fr", template);
                }
                finally
                {
                    PremiumLiveDialog.LlmBaseUrl = oldUrl;
                    PremiumLiveDialog.LlmApiKey = oldKey;
                }
            }
        }
    }
}
