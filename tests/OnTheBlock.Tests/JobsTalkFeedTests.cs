using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using RaldaLia;
using Xunit;

namespace OnTheBlock.Tests
{
    // Talking to NPCs (J06, J07) and the street feed / diss tracks (J10, J12).
    public class JobsTalkFeedTests
    {
        const BindingFlags S = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        const string PremiumNotice = "Live AI Dialog~s~ requires ~y~OnTheBlock Premium";

        static T Pld<T>(string field) => (T)typeof(PremiumLiveDialog).GetField(field, S).GetValue(null);
        static object CallPld(string method, params object[] args) => typeof(PremiumLiveDialog).GetMethod(method, S).Invoke(null, args);

        static bool WaitFor(ScriptHost.Host host, Func<bool> ok)
        {
            for (int i = 0; i < 100 && !ok(); i++) { Thread.Sleep(50); host.Run("tick 1"); }
            return ok();
        }

        [Fact] // J06
        public void PressingNNearAPedShowsThePremiumNoticeAndStartsNoConversation()
        {
            var host = ModHost.Start();
            ModHost.ForgetUpsells();
            host.Run("tick 30", "ped a_m_y_downtown_01 3", "tick 2", "press N", "tick 5");
            Assert.True(ModHost.Logged(PremiumNotice));
            Assert.False(PremiumLiveDialog.IsConversationActive());
        }

        [Fact] // J07: typed orders come through the typed-dialog control, which is refused the same way
        public void TypedDialogControlIsRefusedBeforeAnyKeyboardOpens()
        {
            var host = ModHost.Start();
            ModHost.ForgetUpsells();
            host.Run("tick 30", "ped a_m_y_downtown_01 3", "tick 2", "control 121", "tick 5");
            Assert.True(ModHost.Logged(PremiumNotice));
            Assert.DoesNotContain(GTA.StubHost.LogLines, l => l.StartsWith("[keyboard]"));
            Assert.False(PremiumLiveDialog.IsConversationActive());
        }

        [Fact] // J06 rules: a ped's history keeps the newest MAX_TURNS_PER_PED turns, the oldest folded into its brain
        public void TurnHistoryIsTrimmedAndTheOldestTurnFoldedIntoTheBrain()
        {
            ModHost.Start();
            const int ped = 424242;
            for (int i = 1; i <= 21; i++) CallPld("AppendTurn", ped, i % 2 == 1 ? "user" : "assistant", "line " + i);
            var hist = (IList)Pld<IDictionary>("historyByPed")[ped];
            Assert.Equal(20, hist.Count);
            Assert.Equal("line 2", hist[0].GetType().GetField("Text").GetValue(hist[0]));
            Assert.Equal("Player: \"line 1\"", Pld<Dictionary<int, string>>("conversationBrainByPed")[ped]);
            var recent = PremiumLiveDialog.GetRecentAssistantTextsForPed(ped, 2);
            Assert.Equal(new[] { "line 18", "line 20" }, recent);
        }

        [Fact] // J06 rules: pending deals older than PENDING_DEAL_TTL_MS are dropped, fresh ones kept
        public void PendingDealsExpireAfterTheirTtl()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            var deals = Pld<IDictionary>("pendingDealsByPed");
            Type dealType = typeof(PremiumLiveDialog).GetNestedType("PendingDeal", S);
            object Deal(int age)
            {
                object d = Activator.CreateInstance(dealType, true);
                dealType.GetField("Drug").SetValue(d, "weed");
                dealType.GetField("CreatedAtGameTime").SetValue(d, GTA.Game.GameTime - age);
                return d;
            }
            deals.Clear();
            deals[1] = Deal(61000);
            deals[2] = Deal(1000);
            CallPld("PruneExpired");
            Assert.False(deals.Contains(1));
            Assert.True(deals.Contains(2));
        }

        [Fact] // J06 rules: the request merges same-role turns, starts and ends on a user turn, and never changes the ped's history
        public void RequestCoalescesSameRoleTurnsAgainstTheModelStandIn()
        {
            ModHost.Start();
            const int ped = 434343;
            foreach (var t in new[] { "assistant:yo", "user:alpha", "user:bravo", "assistant:charlie", "assistant:delta" })
                CallPld("AppendTurn", ped, t.Split(':')[0], t.Split(':')[1]);
            var hist = Pld<IDictionary>("historyByPed")[ped];
            MethodInfo call = typeof(PremiumLiveDialog).GetMethods(S).Single(m => m.Name == "CallAnthropic" && m.GetParameters().Length == 2);
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start(); int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            string oldUrl = PremiumLiveDialog.LlmBaseUrl, oldKey = PremiumLiveDialog.LlmApiKey;
            using (var stub = new LlmStub.StubServer(port, "test-key") { Log = null })
            {
                try
                {
                    PremiumLiveDialog.LlmBaseUrl = "http://127.0.0.1:" + port + "/v1";
                    PremiumLiveDialog.LlmApiKey = "test-key";
                    // The stand-in answers on the last user message: its last line in quotes, then its words.
                    string reply = (string)call.Invoke(null, new object[] { "", hist });
                    Assert.Contains("\\\"bravo\\\": bravo alpha", reply);
                    Assert.Equal("alpha", ((IList)hist)[1].GetType().GetField("Text").GetValue(((IList)hist)[1]));
                    // Nothing left after the trim: the placeholder user turn is sent.
                    var onlyAssistant = (IList)Activator.CreateInstance(hist.GetType());
                    onlyAssistant.Add(((IList)hist)[0]);
                    Assert.Contains("player said something", (string)call.Invoke(null, new object[] { "", onlyAssistant }));
                    Assert.Equal(2, stub.Requests);
                }
                finally
                {
                    PremiumLiveDialog.LlmBaseUrl = oldUrl;
                    PremiumLiveDialog.LlmApiKey = oldKey;
                }
            }
        }

        [Fact] // J10 + issue 8: the reactor answers a player's post in the feed, linked to it by inReplyToId
        public void ReactorRepliesToThePlayersPostWithAReplyLink()
        {
            var host = ModHost.Start();
            host.Run("tick 10");
            var mine = OtbTwitterFeed.PostPlayerTweet("yo mama so slow she lost a race to a parked car");
            Assert.NotNull(mine);
            Assert.True(WaitFor(host, () => OtbTwitterFeed.Recent.Any(t => t.InReplyToId == mine.Id && !t.IsPlayer)));
            var reply = OtbTwitterFeed.Recent.First(t => t.InReplyToId == mine.Id && !t.IsPlayer);
            Assert.Equal("Family", reply.AuthorArchetype);
            Assert.False(string.IsNullOrWhiteSpace(reply.Body));
        }

        [Fact] // J10/J25: an everyday post ("i didn't", "i hit the gym", "dropped my phone") is no kill claim: no grieving mother or homie, the ambient reply comes
        public void EverydayPostIsNotTakenForAKillClaim()
        {
            var host = ModHost.Start();
            host.Run("tick 10");
            var mine = OtbTwitterFeed.PostPlayerTweet("i didn't sleep so i hit the gym, dropped my phone");
            Assert.NotNull(mine);
            Assert.True(WaitFor(host, () => OtbTwitterFeed.Recent.Any(t => t.InReplyToId == mine.Id && !t.IsPlayer)));
            Assert.DoesNotContain(OtbTwitterFeed.Recent, t => t.InReplyToId == mine.Id && (t.AuthorArchetype == "Family" || t.AuthorArchetype == "Homie"));
            Assert.Contains(OtbTwitterFeed.Recent, t => t.InReplyToId == mine.Id && t.AuthorArchetype == "Civilian");
        }

        [Fact] // J12 + issue 8: a beefed gang drops a diss track that reaches the feed (template bars, no endpoint)
        public void BeefedGangDropsADissTrackIntoTheFeed()
        {
            var host = ModHost.Start();
            OtbFactionGrudges.AdjustGrudge("Ballas", -100);
            typeof(OtbDissTracks).GetField("_lastOppTrackAtMs", S).SetValue(null, Environment.TickCount - 400000);
            typeof(OtbDissTracks).GetField("_lastTickAtMs", S).SetValue(null, Environment.TickCount - 100000);
            ((IDictionary)typeof(OtbDissTracks).GetField("_lastByGang", S).GetValue(null)).Clear();
            host.Run("tick 5");
            Assert.True(WaitFor(host, () => OtbTwitterFeed.Recent.Any(t => t.Body.Contains("NEW DISS TRACK") && t.AuthorGang == "Ballas")));
            var track = OtbTwitterFeed.Recent.First(t => t.Body.Contains("NEW DISS TRACK"));
            Assert.Equal("GangYN", track.AuthorArchetype);
            Assert.False(track.IsPlayer);
        }
    }
}
