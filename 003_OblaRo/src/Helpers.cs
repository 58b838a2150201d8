/*
 * Static utilities with no shared state: a URL reachability probe, XML serialization in both
 * directions, Base64 over UTF-16 text, and a classifier that flags a path for the upload blacklist
 * from its hidden attribute and its file name. Serialize pairs with Deserialize and EncodeTo64
 * with DecodeFrom64, so each pair must keep the same format and text encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;

namespace OblaRo {

    static class Helpers {

        public static bool TestSSL(string url) {

            UriBuilder uri = new UriBuilder( url );

            WebRequest request = WebRequest.Create(uri.Uri );
            using (WebResponse response = request.GetResponse()) { }

            return true;
        }

        public static string SerializeObject<T>(this T toSerialize) {
            // Uses the runtime type rather than T, so a derived object is written with its own
            // members.
            XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());
            using (StringWriter textWriter = new StringWriter()) {
                xmlSerializer.Serialize(textWriter, toSerialize);
                return textWriter.ToString();
            }
        }

        static public T Deserialize<T>(string xmlText) {
            StringReader stringReader = new StringReader(xmlText);
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(stringReader);
        }

        public static string EncodeTo64(string toEncode) {
            // UTF-16 little-endian gives two bytes per character, so "A" becomes "QQA=".
            byte[] toEncodeAsBytes = System.Text.Encoding.Unicode.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        public static string DecodeFrom64(string encodedData) {
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            string returnValue = System.Text.Encoding.Unicode.GetString(encodedDataAsBytes);
            return returnValue;
        }

        /// <summary>
        /// The hidden flag is checked only when the file exists, while the name rules always run.
        /// At most one name flag is added even if several rules match, as "~a.tmp" matches both the
        /// tilde and the tmp rule.
        /// </summary>
        public static UploadBlackListState GetUploadBlackListState(this string filePath)
        {
            var uploadBlackListState = UploadBlackListState.None;

            if (File.Exists(filePath))
            {
                var attributes = File.GetAttributes(filePath);

                if (attributes.HasFlag(FileAttributes.Hidden))
                {
                    uploadBlackListState = uploadBlackListState | UploadBlackListState.Hidden;
                }
            }

            // Rebuilt on every call; each rule sees only the bare file name, and extension checks
            // such as "a.doc~" look at ".doc~".
            var uploadConditions = new Dictionary<UploadBlackListState, Func<string, bool>>
            {
                { UploadBlackListState.ThumbsDb, f => "thumbs.db".Equals(f, StringComparison.CurrentCultureIgnoreCase) },
                { UploadBlackListState.DesktopIni, f => "desktop.ini".Equals(f, StringComparison.CurrentCultureIgnoreCase) },
                { UploadBlackListState.StartsWithTilde, f => f.StartsWith("~") },
                { UploadBlackListState.StartsWithDotTilde, f => f.StartsWith(".~") },
                { UploadBlackListState.Identifier, f => f.EndsWith(".IDENTIFIER", StringComparison.CurrentCultureIgnoreCase) },
                { UploadBlackListState.Tmp, f => f.EndsWith(".tmp", StringComparison.CurrentCultureIgnoreCase) },
                { UploadBlackListState.Partial, f => f.EndsWith(".partial", StringComparison.CurrentCultureIgnoreCase) },
                { UploadBlackListState.Mdb, f => f.StartsWith("Database", StringComparison.CurrentCultureIgnoreCase) && f.EndsWith(".mdb", StringComparison.CurrentCultureIgnoreCase) },
                { UploadBlackListState.HaveTildeInExtension, f => Path.GetExtension(f).Contains("~") }
            };

            // For "C:\x\Thumbs.db" this yields "Thumbs.db", which the thumbs.db rule matches
            // ignoring case.
            var fileName = Path.GetFileName(filePath);

            var uploadBlackListStateFoundByCondition = uploadConditions.FirstOrDefault(x => x.Value(fileName));

            // With no match, FirstOrDefault returns a default pair whose Value is null, so this
            // test tells a match from none.
            if (uploadBlackListStateFoundByCondition.Value != null)
                uploadBlackListState = uploadBlackListState | uploadBlackListStateFoundByCondition.Key;

            return uploadBlackListState;
        }

    }
}
