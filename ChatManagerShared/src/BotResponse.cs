using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ChatManagerShared
{
    /// <summary>
    /// Each setter overwrites type and its own fields and returns this. Fields set by an earlier
    /// call on the same object remain.
    /// </summary>
    public class BotResponse
    {
        public BotResponse()
        {

        }
        public string type { get; set; }
        public string text { get; set; }
        public bool markdown { get; set; }
        public string module { get; set; }
        public string component { get; set; }
        public List<BotResponseCarousels> carousels { get; set; }
        public List<BotResponseSingleChoices> singleChoices { get; set; }
        public List<BotResponseDropdowns> dropdowns { get; set; }
        public List<BotResponseQuickReplyItem> quick_replies { get; set; }
        public BotResponseWrapped wrapped { get; set; }
        public BotResponseImage image { get; set; }

        /// <summary>
        /// Updates BotResponse object to typing with empty text        
        /// </summary>
        /// <returns>BotResponse</returns>
        public BotResponse SetTyping()
        {
            // An empty string is used rather than null, so the text field is still there when the
            // response is serialized.
            type = "typing";
            text = "";

            return this;
        }

        /// <summary>
        /// Updates BotResponse object to text type
        /// </summary>
        /// <param name="dt">type of "object"  eg. dt = { "text": "Hello there!" } </param>
        /// <returns>BotResponse</returns>
        public BotResponse SetText(dynamic dt)
        {
            // A missing text field on a dynamic payload gives null here, not an exception.
            string text = dt.text; //get properties from object

            this.type = "text";
            this.text = text;

            return this;
        }

        /// <summary>
        /// Updates BotResponse object to file type
        /// </summary>
        /// <param name="dt">type of "object"</param>
        /// <returns>BotResponse</returns>
        public BotResponse SetFile(dynamic dt)
        {
            string url = dt.url; //get properties from object

            this.type = "file";
            this.text = url;

            return this;
        }

        /// <summary>
        /// Updates BotResponse object to carousel type
        /// </summary>
        /// <param name="dt">type of "object" containing items</param>
        /// <returns>BotResponse</returns>
        public BotResponse SetCarousel(dynamic dt)
        {
            int step = 0;
            try
            {
                step = 1;
                this.carousels = new List<BotResponseCarousels>();

                step = 2;
                // The items are turned into a JSON string and then parsed back, so they can arrive
                // either as a live JArray or as some other object; a missing items field throws
                // here and is reported as step 2.
                dynamic dt2 = Newtonsoft.Json.JsonConvert.DeserializeObject<object>((string)dt.items.ToString());

                step = 3;
                // JArray.FromObject throws unless the parsed value is a JSON array, so a single
                // object in items fails at step 3.
                dynamic items = Newtonsoft.Json.Linq.JArray.FromObject(dt2).ToObject<List<object>>();

                step = 4;
                foreach (dynamic x in items)
                {
                    step = 5;
                    // Each card needs title, subtitle, image and actions; a missing one is null,
                    // so its ToString call throws and the whole carousel fails at step 5. Actions
                    // are passed on as raw JSON text.
                    var carousel = new BotResponseCarousels(x.title.ToString(), x.subtitle.ToString(), x.image.ToString(), x.actions.ToString());
                    this.carousels.Add(carousel);
                }

                step = 6;
                // The type is set only after every card has been built, so a failure never leaves
                // a carousel type attached to a half-filled list. The new list from step 1 is
                // still kept, though.
                this.type = "carousel"; //Update to carousel after population of containing objects
            }
            catch (Exception ex)
            {
                // Only the message of the inner exception is kept; its type and stack trace are
                // lost, so the step number is the main clue to which stage of parsing failed.
                throw new Exception($"SetCarousel step {step}: {ex.Message}");
            }

            return this;
        }

        /// <summary>
        /// Updates BotResponse object to quickreply type based on input from Chatplugins module.
        /// </summary>
        /// <param name="dt">type of "object" containing</param>
        /// <returns>BotResponse</returns>
        public BotResponse SetQuickReplies(dynamic dt)
        {
            int step = 0;
            try
            {
                step = 1;
                // quick_replies must already be an array and wrapped must be an object, unlike the
                // other setters, which first go through a JSON string.
                dynamic dt2 = Newtonsoft.Json.Linq.JArray.FromObject(dt.quick_replies);
                this.quick_replies = dt2.ToObject<List<BotResponseQuickReplyItem>>(); //populate quickreply object

                step = 2;
                dynamic dt3 = Newtonsoft.Json.Linq.JObject.FromObject(dt.wrapped);
                this.wrapped = dt3.ToObject<BotResponseWrapped>(); //populate wrapped object

                step = 3;
                // The web channel draws quick replies through its custom QuickReplies component
                // rather than through a built-in message type.
                this.type = "custom";
                this.module = "channel-web";
                this.component = "QuickReplies";
            }
            catch (Exception ex)
            {
                throw new Exception($"SetQuickReplies step {step}: {ex.Message}");
            }

            return this;
        }


        /// <summary>
        /// Updates BotResponse object to dropdown type based on input from Chatplugins module.
        /// </summary>
        /// <param name="dt">type of "object"</param>
        /// <returns>BotResponse</returns>
        public BotResponse SetDropdown(dynamic dt)
        {
            int step = 0;
            try
            {
                string message = dt.message;

                step = 1;
                this.dropdowns = new List<BotResponseDropdowns>();

                step = 2;
                // A missing options field throws here, at step 2. The message is read before the
                // try block's steps begin, so a failure reading it is reported as step 0.
                dynamic dt2 = Newtonsoft.Json.JsonConvert.DeserializeObject<object>((string)dt.options.ToString());

                step = 3;
                dynamic dds = Newtonsoft.Json.Linq.JArray.FromObject(dt2).ToObject<List<object>>();

                step = 4;
                foreach (var dd in dds)
                {
                    step = 5;
                    // Each option must have both a label and a value; a missing one stops the
                    // whole dropdown at step 5.
                    var ddtemp = new BotResponseDropdowns(dd.label.ToString(), dd.value.ToString());
                    dropdowns.Add(ddtemp);
                }



                step = 6;
                this.type = "dropdown";
                this.text = message;
            }
            catch (Exception ex)
            {
                throw new Exception($"SetDropdown step {step}: {ex.Message}");
            }

            return this;
        }

        /// <summary>
        /// Updates BotResponse object to image type
        /// </summary>
        /// <param name="dt">type of "object"  eg. dt = { "image": "https://images.example/300/300" } </param>
        /// <returns>BotResponse</returns>
        public BotResponse SetImage(dynamic dt)
        {
            string url = dt.image; //get properties from object
            string title = dt.title;
            // The title is HTML-decoded, so an entity such as &amp; is shown as &. A null title
            // stays null.
            title = WebUtility.HtmlDecode(title);
            var img = new BotResponseImage(url, title);
            this.type = "image";
            this.image = img;

            return this;
        }

        /// <summary>
        /// Updates BotResponse object to single-choice type based on input from Chatplugins module.
        /// </summary>
        /// <param name="dt">type of "object"</param>
        /// <returns>BotResponse</returns>
        public BotResponse SetSingeChoice(dynamic dt)
        {
            int step = 0;
            try
            {
                string text = dt.text;

                step = 1;
                this.singleChoices = new List<BotResponseSingleChoices>();

                step = 2;
                // The choices follow the same string round trip and array check as the carousel
                // items.
                dynamic dt2 = Newtonsoft.Json.JsonConvert.DeserializeObject<object>((string)dt.choices.ToString());

                step = 3;
                dynamic choices = Newtonsoft.Json.Linq.JArray.FromObject(dt2).ToObject<List<object>>();

                step = 4;
                foreach (var sc in choices)
                {
                    step = 5;
                    var tempSingleChoice = new BotResponseSingleChoices(sc.title.ToString(), sc.value.ToString());
                    singleChoices.Add(tempSingleChoice);
                }

                step = 6;
                this.type = "single-choice";
                this.text = text;
            }
            catch (Exception ex)
            {
                // The method is named SetSingeChoice, but the message says SetSingleChoice, so a
                // search for either name finds only one of them.
                throw new Exception($"SetSingleChoice step {step}: {ex.Message}");
            }

            return this;
        }
    }

}
