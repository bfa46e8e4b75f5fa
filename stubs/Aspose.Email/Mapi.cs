// Stand-in for the Aspose.Email library (MAPI messages): see README.md. A message and each of
// its recipients keep their values as properties under the MAPI tag numbers, so a value read by
// name and the same value read by tag are one.
using System.Globalization;
using System.Text.Json;
using Aspose.Email.Storage.Pst;

namespace Aspose.Email.Mapi
{
    public enum MapiRecipientType { MAPI_TO = 1, MAPI_CC = 2, MAPI_BCC = 3 }

    public static class MapiPropertyTag
    {
        public const long PR_MESSAGE_CLASS = 0x001A001F;
        public const long PR_SUBJECT = 0x0037001F;
        public const long PR_CLIENT_SUBMIT_TIME = 0x00390040;
        public const long PR_SENT_REPRESENTING_EMAIL_ADDRESS = 0x0065001F;
        public const long PR_SENDER_NAME = 0x0C1A001F;
        public const long PR_RECIPIENT_TYPE = 0x0C150003;
        public const long PR_SENDER_EMAIL_ADDRESS = 0x0C1F001F;
        public const long PR_MESSAGE_DELIVERY_TIME = 0x0E060040;
        public const long PR_DISPLAY_NAME = 0x3001001F;
        public const long PR_EMAIL_ADDRESS = 0x3003001F;
        public const long PR_SMTP_ADDRESS = 0x39FE001F;
        public const long PR_SENDER_SMTP_ADDRESS = 0x5D01001F;
    }

    public class MapiProperty
    {
        /// <summary>
        /// The stub keeps only the text of a value; a MapiProperty in Aspose.Email also carries its
        /// tag and raw bytes, which GetString decodes by property type.
        /// </summary>
        private readonly string _value;

        public MapiProperty(string value) => _value = value;

        public string GetString() => _value;
    }

    public class MapiPropertyCollection : Dictionary<long, MapiProperty>
    {
        internal MapiPropertyCollection() { }

        internal MapiPropertyCollection(Dictionary<long, string> values)
        {
            foreach (var pair in values)
                this[pair.Key] = new MapiProperty(pair.Value);
        }

        internal string Get(long tag) => TryGetValue(tag, out var property) ? property.GetString() : null;

        internal void Set(long tag, string value)
        {
            if (value == null) Remove(tag);
            else this[tag] = new MapiProperty(value);
        }

        /// <summary>
        /// Times are kept here as round-trip ISO 8601 text; in Aspose.Email a time property holds a
        /// binary MAPI time value.
        /// </summary>
        internal DateTime GetTime(long tag) =>
            Get(tag) is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : DateTime.MinValue;

        internal void SetTime(long tag, DateTime value) => Set(tag, value.ToString("o", CultureInfo.InvariantCulture));

        internal Dictionary<long, string> ToData() => this.ToDictionary(p => p.Key, p => p.Value.GetString());
    }

    public class MapiRecipient
    {
        public MapiRecipient() : this(new MapiPropertyCollection()) { }

        internal MapiRecipient(MapiPropertyCollection properties) => Properties = properties;

        public MapiPropertyCollection Properties { get; }

        public string EmailAddress
        {
            get => Properties.Get(MapiPropertyTag.PR_EMAIL_ADDRESS);
            set => Properties.Set(MapiPropertyTag.PR_EMAIL_ADDRESS, value);
        }

        public string DisplayName
        {
            get => Properties.Get(MapiPropertyTag.PR_DISPLAY_NAME);
            set => Properties.Set(MapiPropertyTag.PR_DISPLAY_NAME, value);
        }

        public MapiRecipientType RecipientType
        {
            get => (MapiRecipientType)int.Parse(Properties.Get(MapiPropertyTag.PR_RECIPIENT_TYPE) ?? "0");
            set => Properties.Set(MapiPropertyTag.PR_RECIPIENT_TYPE, ((int)value).ToString());
        }
    }

    public class MapiMessage : IDisposable
    {
        public MapiMessage() : this(new MessageData()) { }

        internal MapiMessage(MessageData data)
        {
            Properties = new MapiPropertyCollection(data.Properties);
            Recipients = data.Recipients.Select(r => new MapiRecipient(new MapiPropertyCollection(r))).ToList();
        }

        public MapiPropertyCollection Properties { get; }

        public List<MapiRecipient> Recipients { get; }

        public string Subject
        {
            get => Properties.Get(MapiPropertyTag.PR_SUBJECT);
            set => Properties.Set(MapiPropertyTag.PR_SUBJECT, value);
        }

        public string SenderName
        {
            get => Properties.Get(MapiPropertyTag.PR_SENDER_NAME);
            set => Properties.Set(MapiPropertyTag.PR_SENDER_NAME, value);
        }

        public string SenderEmailAddress
        {
            get => Properties.Get(MapiPropertyTag.PR_SENDER_EMAIL_ADDRESS);
            set => Properties.Set(MapiPropertyTag.PR_SENDER_EMAIL_ADDRESS, value);
        }

        public string SenderSmtpAddress
        {
            get => Properties.Get(MapiPropertyTag.PR_SENDER_SMTP_ADDRESS);
            set => Properties.Set(MapiPropertyTag.PR_SENDER_SMTP_ADDRESS, value);
        }

        public string MessageClass
        {
            get => Properties.Get(MapiPropertyTag.PR_MESSAGE_CLASS);
            set => Properties.Set(MapiPropertyTag.PR_MESSAGE_CLASS, value);
        }

        /// <summary>DateTime.MinValue while the message has no such time.</summary>
        public DateTime DeliveryTime
        {
            get => Properties.GetTime(MapiPropertyTag.PR_MESSAGE_DELIVERY_TIME);
            set => Properties.SetTime(MapiPropertyTag.PR_MESSAGE_DELIVERY_TIME, value);
        }

        public DateTime ClientSubmitTime
        {
            get => Properties.GetTime(MapiPropertyTag.PR_CLIENT_SUBMIT_TIME);
            set => Properties.SetTime(MapiPropertyTag.PR_CLIENT_SUBMIT_TIME, value);
        }

        /// <summary>Writes the message in the stand-in's own JSON form.</summary>
        public void Save(Stream stream, SaveOptions options) => JsonSerializer.Serialize(stream, ToData());

        internal MessageData ToData() => new MessageData
        {
            Properties = Properties.ToData(),
            Recipients = Recipients.Select(r => r.Properties.ToData()).ToList()
        };

        public void Dispose() { }
    }
}
