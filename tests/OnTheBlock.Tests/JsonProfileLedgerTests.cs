/*
 * Checks that MinimalJson writes a nested request body to an exact string and reads it back. It
 * also checks that MinimalJson pulls the model text out of Anthropic-style and OpenAI-style reply
 * bodies and tolerates a fenced or cut-off answer. OtbPlayerProfile is checked to turn bus events
 * and direct notes into counters, notoriety, archetype and slang, and to survive an XML save and
 * load. OtbIncidentLedger is checked to merge a repeated warrant, hand out director beats by game
 * time, consume its morning brief and keep beat progress across a save. The profile and ledger
 * tests wipe their static state before and after use.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using RaldaLia;
using Xunit;

namespace OnTheBlock.Tests
{
    // MinimalJson (request bodies and the two response shapes), OtbPlayerProfile (counters and
    // notoriety, fed through the event bus as in play) and OtbIncidentLedger (records made by
    // OtbLifeDirector, director beats, save round trip). One class, so the static state is never
    // touched by two tests at once.
    public class JsonProfileLedgerTests
    {
        [Fact]
        public void Serialize_NestedRequest_RoundTripsThroughParser()
        {
            // Covers every value kind the serializer must write: string, int, double, bool, null,
            // a list of dictionaries, a nested dictionary, and a string holding a quote, newline,
            // backslash, tab, control character and non-ASCII letter.
            var req = new Dictionary<string, object>
            {
                { "model", "claude-haiku-4-5" },
                { "max_tokens", 400 },
                { "speed", 1.05 },
                { "stream", true },
                { "stop", null },
                { "system", new List<object> { new Dictionary<string, object> {
                    { "type", "text" }, { "text", "line \"one\"\nback\\slash\ttab \u0001 é" },
                    { "cache_control", new Dictionary<string, object> { { "type", "ephemeral" } } } } } },
                { "messages", new List<Dictionary<string, object>> {
                    new Dictionary<string, object> { { "role", "user" }, { "content", "yo" } } } },
            };

            string json = MinimalJson.Serialize(req);

            Assert.Equal("{\"model\":\"claude-haiku-4-5\",\"max_tokens\":400,\"speed\":1.05,\"stream\":true,\"stop\":null,"
                + "\"system\":[{\"type\":\"text\",\"text\":\"line \\\"one\\\"\\nback\\\\slash\\ttab \\u0001 é\",\"cache_control\":{\"type\":\"ephemeral\"}}],"
                + "\"messages\":[{\"role\":\"user\",\"content\":\"yo\"}]}", json);
            // ParseFlat returns top-level values as strings: numbers and booleans as their text, a
            // null value as a missing key, and arrays or objects as raw JSON text, which is why
            // system goes on to ParseObjectArray.
            var flat = MinimalJson.ParseFlat(json);
            Assert.Equal("400", flat["max_tokens"]);
            Assert.Equal("true", flat["stream"]);
            Assert.False(flat.ContainsKey("stop"));
            // The second argument caps how many elements come back (8 gives both scene steps
            // below, 1 gives one); 0 here still yields the element.
            var system = MinimalJson.ParseObjectArray(flat["system"], 0);
            Assert.Equal("line \"one\"\nback\\slash\ttab \u0001 é", system[0]["text"]);
            // An object nested inside an array element stays raw JSON text rather than being
            // flattened.
            Assert.Equal("{\"type\":\"ephemeral\"}", system[0]["cache_control"]);
        }

        [Fact]
        public void AnthropicReply_ModelJsonAndSceneArray()
        {
            string body = "{\"id\":\"msg_1\",\"type\":\"message\",\"role\":\"assistant\",\"content\":[{\"type\":\"text\",\"text\":"
                + "\"{\\\"speech\\\":\\\"on God twin \\\\u00e9\\\",\\\"action\\\":\\\"agree_price\\\",\\\"agreed_price\\\":250,\\\"drug\\\":null,"
                + "\\\"scene\\\":[{\\\"do\\\":\\\"anim\\\",\\\"who\\\":\\\"self\\\",\\\"dict\\\":\\\"mp_common\\\",\\\"name\\\":\\\"givetake1_a\\\",\\\"ms\\\":2500},{\\\"do\\\":\\\"face\\\"}]}\"}],"
                + "\"stop_reason\":\"end_turn\",\"usage\":{\"input_tokens\":12,\"output_tokens\":40}}";

            // Returns the inner model JSON with the outer escaping removed once, ready for
            // ParseFlat.
            string text = MinimalJson.ExtractAnthropicResponseText(body);
            var fields = MinimalJson.ParseFlat(text);
            Assert.Equal("on God twin \u00e9", fields["speech"]);
            Assert.Equal("agree_price", fields["action"]);
            Assert.Equal("250", fields["agreed_price"]);
            Assert.False(fields.ContainsKey("drug"));

            // The scene array is taken out as raw text because ParseFlat would only give it back
            // unparsed.
            string scene = MinimalJson.ExtractArrayString(text, "scene");
            var prims = MinimalJson.ParseObjectArray(scene, 8);
            Assert.Equal(2, prims.Count);
            Assert.Equal("anim", prims[0]["do"]);
            Assert.Equal("2500", prims[0]["ms"]);
            Assert.Single(MinimalJson.ParseObjectArray(scene, 1));

            // Text parts are joined in order, and the tool_use part between them is skipped.
            Assert.Equal("ab", MinimalJson.ExtractAnthropicResponseText(
                "{\"content\":[{\"type\":\"text\",\"text\":\"a\"},{\"type\":\"tool_use\",\"id\":\"t\"},{\"type\":\"text\",\"text\":\"b\"}]}"));
            // An error body and a body that is not JSON both yield null rather than throwing.
            Assert.Null(MinimalJson.ExtractAnthropicResponseText("{\"type\":\"error\",\"error\":{\"type\":\"overloaded_error\",\"message\":\"Overloaded\"}}"));
            Assert.Null(MinimalJson.ExtractAnthropicResponseText("upstream timeout"));
        }

        [Fact]
        public void OpenAiReply_ContentStringOrParts()
        {
            // OpenAI replies may carry content as one string; the escaped quotes must come back as
            // plain quotes.
            Assert.Equal("say \"less\"", MinimalJson.ExtractOpenAiResponseText(
                "{\"id\":\"c1\",\"object\":\"chat.completion\",\"choices\":[{\"index\":0,\"message\":{\"role\":\"assistant\",\"content\":\"say \\\"less\\\"\"},\"finish_reason\":\"stop\"}]}"));
            // Content may also be an array of text parts, which are concatenated.
            Assert.Equal("xy", MinimalJson.ExtractOpenAiResponseText(
                "{\"choices\":[{\"message\":{\"content\":[{\"type\":\"text\",\"text\":\"x\"},{\"type\":\"text\",\"text\":\"y\"}]}}]}"));
            // An empty choices array and an error body both yield null.
            Assert.Null(MinimalJson.ExtractOpenAiResponseText("{\"choices\":[]}"));
            Assert.Null(MinimalJson.ExtractOpenAiResponseText("{\"error\":{\"message\":\"bad key\"}}"));
        }

        [Fact]
        public void ParseFlat_SkipsFenceAndKeepsFieldsBeforeACut()
        {
            // The markdown fence before the object is skipped. The input stops inside
            // memory_note's string, so that field is dropped while the two finished fields are
            // kept.
            var f = MinimalJson.ParseFlat("```json\n{\"speech\":\"hey\",\"action\":\"follow_me\",\"memory_note\":\"cut of");
            Assert.Equal(2, f.Count);
            Assert.Equal("follow_me", f["action"]);
            // Text with no object gives an empty dictionary, not null.
            Assert.Empty(MinimalJson.ParseFlat("no json here"));
        }

        [Fact]
        public void PlayerProfile_CountsAndNotoriety_FromGameEvents()
        {
            // Counts only arrive through the bus once subscribers are wired, so the wipe and the
            // wiring come before any Publish.
            OtbPlayerProfile.Wipe();
            OtbEventBus.WireDefaultSubscribers();
            Assert.Equal(0, OtbPlayerProfile.NotorietyScore());
            // A fresh profile produces an empty prompt block.
            Assert.Equal("", OtbPlayerProfile.BuildPromptBlock());

            // Of the two tweets only the first adds to notoriety, as the sum below shows.
            OtbEventBus.Publish(new OtbEventBus.PlayerKill { IsCop = true, VictimName = "Officer", ScenePos = new Vector3(1f, 2f, 3f) });
            OtbEventBus.Publish(new OtbEventBus.PlayerKill { IsCivilian = true, VictimName = "Bystander" });
            OtbEventBus.Publish(new OtbEventBus.PlayerArrested { WantedAtArrest = 3, FineAmount = 1500 });
            OtbEventBus.Publish(new OtbEventBus.PlayerTweetPosted { Body = "pull up then" });
            OtbEventBus.Publish(new OtbEventBus.PlayerTweetPosted { Body = "nice day" });
            OtbPlayerProfile.NoteRobbery();
            for (int i = 0; i < 8; i++) OtbPlayerProfile.NoteDrugSale(200);

            // cop 6 + civilian 3 + arrest 3 + hot tweet 1 + robbery 2 + 8 sales / 4.
            Assert.Equal(17, OtbPlayerProfile.NotorietyScore());
            Assert.Equal(1, OtbPlayerProfile.RobberiesCommitted);
            Assert.Equal(8, OtbPlayerProfile.DrugSalesCompleted);
            Assert.Equal(0, OtbPlayerProfile.LegitDealsCompleted);

            // Ten more sales bring the total to 18, and the dominant archetype comes out as
            // money_maker.
            for (int i = 0; i < 10; i++) OtbPlayerProfile.NoteDrugSale(200);
            Assert.Equal("money_maker", OtbPlayerProfile.GetDominantArchetype());

            Assert.Equal(0, OtbPlayerProfile.SpendTier());
            // One 30000 spend moves the tier from 0 straight to 2.
            OtbPlayerProfile.NoteSpendOnWoman(30000);
            Assert.Equal(2, OtbPlayerProfile.SpendTier());

            OtbPlayerProfile.NoteUtterance("yo twin, on god twin");
            // Phrase counts come from the utterance, with twin (said twice) ahead of the
            // single-use phrases.
            Assert.Equal("twin x2, on god x1, yo x1", OtbPlayerProfile.ComputeSlangFingerprint());

            // The save is taken before the wipe; loading a reparsed copy of its text must
            // reproduce the same prompt block, so everything the block shows survives the XML
            // round trip.
            XElement saved = OtbPlayerProfile.Save();
            string block = OtbPlayerProfile.BuildPromptBlock();
            Assert.Contains("money_maker", block);
            OtbPlayerProfile.Wipe();
            Assert.Equal(0, OtbPlayerProfile.NotorietyScore());
            OtbPlayerProfile.Load(XElement.Parse(saved.ToString()));
            Assert.Equal(block, OtbPlayerProfile.BuildPromptBlock());
            // Wiping again leaves the static profile empty for any later test.
            OtbPlayerProfile.Wipe();
        }

        [Fact]
        public void IncidentLedger_RecordsBeatsAndSaves()
        {
            OtbIncidentLedger.Wipe();
            OtbLifeDirector.RecordWarrant("reckless driving", 500, "ABC123", new Vector3(10f, 20f, 30f));
            // Same plate and place as the first warrant; the larger amount ends up in the merged
            // entry's detail and raises it to High severity.
            OtbLifeDirector.RecordWarrant("reckless driving", 9000, "ABC123", new Vector3(10f, 20f, 30f));
            OtbLifeDirector.RecordDrugInvestigation("Patrol stopped a handoff.", new Vector3(10f, 20f, 30f));

            int now = Game.GameTime;
            // Nothing is due at the current game time; 100000 later both the merged warrant and
            // the drug investigation are.
            Assert.Empty(OtbIncidentLedger.PendingDirectorBeats(now, 5));
            // The repeat warrant before its first beat updates the first one.
            var due = OtbIncidentLedger.PendingDirectorBeats(now + 100000, 5);
            Assert.Equal(2, due.Count);
            Assert.Equal(OtbIncidentLedger.IncidentKind.Warrant, due[0].Kind);
            Assert.Equal(OtbIncidentLedger.IncidentSeverity.High, due[0].Severity);
            Assert.Contains("9", due[0].Detail);

            // Two advances of the warrant leave it no longer pending at that time, so only the
            // drug investigation remains.
            OtbIncidentLedger.AdvanceDirectorBeat(due[0], 1000);
            OtbIncidentLedger.AdvanceDirectorBeat(due[0], 1000);
            Assert.Single(OtbIncidentLedger.PendingDirectorBeats(now + 100000, 5));

            // The brief reports the warrant once; the second call returns an empty string because
            // the line has been used.
            Assert.StartsWith("Last night: warrant issued", OtbIncidentLedger.BuildMorningBriefLine());
            Assert.Equal("", OtbIncidentLedger.BuildMorningBriefLine());

            XElement saved = OtbIncidentLedger.Save();
            // Loading the saved ledger keeps the warrant's beat progress, so it stays off the
            // pending list.
            OtbIncidentLedger.Load(XElement.Parse(saved.ToString()));
            var left = OtbIncidentLedger.PendingDirectorBeats(now + 100000, 5);
            Assert.Single(left);
            Assert.Equal(OtbIncidentLedger.IncidentKind.DrugInvestigation, left[0].Kind);

            // Wiping clears every incident, pending or not.
            OtbIncidentLedger.Wipe();
            Assert.Empty(OtbIncidentLedger.PendingDirectorBeats(now + 100000, 5));
        }
    }
}
