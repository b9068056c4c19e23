/*
 * Plain string holders for the pieces a bot reply is built from. They have no behavior of their
 * own, and with default Newtonsoft settings their lower-case property names become the JSON keys.
 */
namespace ChatManagerShared
{
    public class BotResponseCarousels
    {
        public BotResponseCarousels(string title, string subtitle, string image, string actions)
        {
            this.title = title;
            this.subtitle = subtitle;
            this.image = image;
            this.actions = actions;
        }
        public string title { get; set; }
        public string subtitle { get; set; }
        public string image { get; set; }
        public string actions { get; set; }
    }

    public class BotResponseSingleChoices
    {
        public BotResponseSingleChoices(string title, string value)
        {
            this.title = title;
            this.value = value;
        }
        public string title { get; set; }
        public string value { get; set; }
    }

    public class BotResponseDropdowns
    {
        public BotResponseDropdowns(string label, string value)
        {
            this.label = label;
            this.value = value;
        }
        public string label { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Has only the default constructor, so it is filled through its setters or by deserialization.
    /// The other classes have a single constructor with parameters, so Newtonsoft fills them
    /// through it, matching JSON keys to parameter names.
    /// </summary>
    public class BotResponseQuickReplyItem
    {
        public string title { get; set; }
        public string payload { get; set; }
    }

    public class BotResponseWrapped
    {
        public string type { get; set; }
        public string text { get; set; }
    }

    public class BotResponseImage
    {
        public BotResponseImage(string url, string title)
        {
            this.url = url;
            this.title = title;
        }
        public string url { get; set; }
        public string title { get; set; }
    }
}
