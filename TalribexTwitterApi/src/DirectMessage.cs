/*
 * Turns an XML response listing direct messages into an array of DirectMessage objects.
 * CreateDirectMessages parses the string, selects the root's direct_message children in document
 * order and passes each to the constructor. The constructor fills properties by matching child
 * element names, and any field without a matching child keeps its default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Web;

namespace Talribex.Twitter.Api
{
    public class DirectMessage
    {
        private long _ID;
        public long ID
		{
			get { return _ID; }
			set { _ID = value; }
        }
        private string _Text;
        public string Text
		{
			get { return _Text; }
			set { _Text = value; }
        }
        private int _SenderID;
        public int SenderID
		{
			get { return _SenderID; }
			set { _SenderID = value; }
        }
        private int _RecipientID;
        public int RecipientID
		{
			get { return _RecipientID; }
			set { _RecipientID = value; }
        }
        private DateTime _CreatedAt;
        public DateTime CreatedAt
		{
			get { return _CreatedAt; }
			set { _CreatedAt = value; }
        }
        private string _SenderScreenName;
        public string SenderScreenName
		{
			get { return _SenderScreenName; }
			set { _SenderScreenName = value; }
        }
        private string _RecipientScreenName;
        public string RecipientScreenName
		{
			get { return _RecipientScreenName; }
			set { _RecipientScreenName = value; }
        }

        /// <summary>
        /// The result keeps document order. A root with no matching children gives an empty array,
        /// and XElement.Parse throws if the string is not well-formed XML.
        /// </summary>
        internal static DirectMessage[] CreateDirectMessages(string xmlStr)
        {
            var dms = new List<DirectMessage>();
            var xElement = XElement.Parse(xmlStr);
            // The string converts to an XName with no namespace, so only unqualified
            // direct_message elements directly under the root match. Deeper descendants are not
            // searched.
            var directMessageXElements = xElement.Elements().Where(element => element.Name == "direct_message");
            foreach (var xe in directMessageXElements)
            {
                dms.Add(new DirectMessage(xe));
            }
            return dms.ToArray();
        }

        /// <summary>
        /// The constructor reads only direct children of the message element. Unknown names fall
        /// through the switch untouched, and if a name appears twice, the later value overwrites
        /// the earlier one.
        /// </summary>
        internal DirectMessage(XElement xElement)
        {
            foreach(var node in xElement.Elements())
            {
                // Every child value is HTML-decoded before use, so "&amp;lt;" in the text arrives
                // as "<"; ids and dates are decoded too, which does not change them.
                var value = HttpUtility.HtmlDecode(node.Value);
                // The switch matches on LocalName, so a namespaced child such as one named id in
                // any namespace still sets ID, unlike the root-level filter.
                switch (node.Name.LocalName)
                {
                    case "id":
                        // TryParse leaves id at 0 when the text is not a number, so a bad id
                        // becomes zero instead of throwing.
                        long.TryParse(value, out var id);
                        ID = id;
                        break;
                    case "text":
                        Text = value;
                        break;
                    case "sender_id":
                        int.TryParse(value, out var sender_id);
                        SenderID = sender_id;
                        break;
                    case "recipient_id":
                        int.TryParse(value, out var recipient_id);
                        RecipientID = recipient_id;
                        break;
                    case "created_at":
                        CreatedAt = Utility.ConvertDateTime(value);
                        break;
                    case "sender_screen_name":
                        SenderScreenName = value;
                        break;
                    case "recipient_screen_name":
                        RecipientScreenName = value;
                        break;
                }
            }
        }
    }
}
