/*
 * Checks the library helpers directly, without any server. The BotResponse builders are fed JSON
 * and tested for the type and fields they fill in, and for the step-numbered error they raise on
 * bad input. IdGenerator2 must give strictly rising ids and no duplicates under parallel calls.
 * Base64 must round-trip Unicode text, and GetChannel must reuse a tenant's channel once it has
 * been added to the shared gConf list.
 */
using ChatManagerShared;
using ChatManagerShared.ChatM;
using Newtonsoft.Json.Linq;
using PeldeZa;

namespace Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// The result is typed dynamic, so each Set call below is bound at run time against the
        /// JObject it holds.
        /// </summary>
        private static dynamic Json(string json) => JObject.Parse(json);

        [Fact]
        public void SetCarouselBuildsEachCard()
        {
            BotResponse response = new BotResponse().SetCarousel(Json("{items:[{title:'t1',subtitle:'s1',image:'i1',actions:[{title:'Go'}]},{title:'t2',subtitle:'s2',image:'i2',actions:[]}]}"));
            Assert.Equal("carousel", response.type);
            Assert.Equal(new[] { "t1", "t2" }, response.carousels.Select(c => c.title));
            // The card's actions are kept as a JSON string, so the string is parsed again to read
            // the first action's title.
            Assert.Equal("Go", (string)JArray.Parse(response.carousels[0].actions)[0]["title"]);
        }

        /// <summary>
        /// A card without actions fails at step 5, and items given as an object instead of an array
        /// fails earlier, at step 3. Only the start of the message is compared.
        /// </summary>
        [Theory]
        [InlineData("{items:[{title:'t',subtitle:'s',image:'i'}]}", "SetCarousel step 5")]
        [InlineData("{items:{title:'t',subtitle:'s',image:'i',actions:[]}}", "SetCarousel step 3")]
        public void SetCarouselNamesTheFailedStep(string json, string step)
        {
            var error = Assert.Throws<Exception>(() => new BotResponse().SetCarousel(Json(json)));
            Assert.StartsWith(step, error.Message);
        }

        [Fact]
        public void SetQuickRepliesMakesTheCustomComponent()
        {
            // Quick replies become a custom component with its module and component names set, and
            // the wrapped object keeps its own text.
            BotResponse response = new BotResponse().SetQuickReplies(Json("{quick_replies:[{title:'Yes',payload:'Y'}],wrapped:{type:'text',text:'Sure?'}}"));
            Assert.Equal(("custom", "channel-web", "QuickReplies"), (response.type, response.module, response.component));
            Assert.Equal("Y", response.quick_replies.Single().payload);
            Assert.Equal("Sure?", response.wrapped.text);
        }

        [Fact]
        public void SetDropdownAndSetSingeChoiceKeepTheirOptions()
        {
            BotResponse dropdown = new BotResponse().SetDropdown(Json("{message:'City?',options:[{label:'Jakarta',value:'jkt'}]}"));
            Assert.Equal(("dropdown", "City?", "jkt"), (dropdown.type, dropdown.text, dropdown.dropdowns.Single().value));
            BotResponse choice = new BotResponse().SetSingeChoice(Json("{text:'Size?',choices:[{title:'Big',value:'L'}]}"));
            Assert.Equal(("single-choice", "Size?", "L"), (choice.type, choice.text, choice.singleChoices.Single().value));
        }

        [Fact]
        public void SetImageDecodesTheTitle()
        {
            // The entity in the title comes back decoded, so "Tom &amp; Jerry" gives "Tom &
            // Jerry", while the URL is kept exactly as given.
            BotResponse response = new BotResponse().SetImage(Json("{image:'https://img/1.png',title:'Tom &amp; Jerry'}"));
            Assert.Equal(("image", "https://img/1.png", "Tom & Jerry"), (response.type, response.image.url, response.image.title));
        }

        [Fact]
        public void NextIdGivesDifferentGrowingIds()
        {
            // Ids taken one after another must rise strictly. The parallel run then checks that
            // 5000 concurrent calls never produce the same id twice.
            var ids = Enumerable.Range(0, 5000).Select(_ => IdGenerator2.NextId()).ToList();
            Assert.True(ids.Zip(ids.Skip(1)).All(pair => pair.First < pair.Second));
            Assert.Equal(5000, Enumerable.Range(0, 5000).AsParallel().Select(_ => IdGenerator2.NextId()).Distinct().Count());
        }

        [Fact]
        public void Base64RoundTrip()
        {
            // Text with non-ASCII characters such as ñ and 世界 must survive the trip, so both
            // directions have to agree on an encoding that covers them.
            Assert.Equal("Halo, ñ 世界", Program.DecodeFromBase64(Program.ConvertToBase64("Halo, ñ 世界")));
        }

        [Fact]
        public void GetChannelFindsTheTenantOrAddsIt()
        {
            // gConf.DaftarChannel is static and shared by every test, and no other test uses
            // tenant 1101. So the first call must add the channel, and the second must return that
            // same instance.
            var added = Program.GetChannel(new Account { tenantId = 1101 });
            Assert.Contains(added, gConf.DaftarChannel);
            Assert.Same(added, Program.GetChannel(new Account { tenantId = 1101 }));
        }
    }
}
