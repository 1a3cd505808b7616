/*
 * Converts ProductInfo objects to and from XML strings using XmlSerializer. Both serialize
 * overloads write into a StringWriter and return the text in a StringBuilder; if an exception
 * occurs, the builder comes back empty instead of the exception being thrown. Deserialization
 * returns null for input it cannot read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace Selretec.Validator.Helper
{
    public class Serialization
    {
        #region Variables
        /// <summary>
        /// Shared log that only the single-object overload appends to; it keeps growing across
        /// calls.
        /// </summary>
        public static StringBuilder sbLog = new StringBuilder();
        #endregion

        #region Methods
        public static System.Text.StringBuilder XMLSerialize(List<ProductInfo> lstInput)
        {
            StringBuilder strSerializedString = new StringBuilder();
            try
            {
                using (StringWriter textWriter = new StringWriter())
                {
                    // The serializer is built from the runtime type of the argument, so a null
                    // list throws here and an empty builder is returned.
                    var serializer = new XmlSerializer(lstInput.GetType());
                    serializer.Serialize(textWriter, lstInput);
                    strSerializedString.Append(textWriter.ToString());
                }
                return strSerializedString;
            }
            catch (Exception)
            {
                return strSerializedString;
            }
        }

        /// <summary>
        /// Used by classValidator to produce the request XML before it is ASCII-encoded and
        /// base64-encoded.
        /// </summary>
        public static System.Text.StringBuilder XMLSerialize(ProductInfo productInfo)
        {
            StringBuilder strSerializedString = new StringBuilder();
            try
            {
                using (StringWriter textWriter = new StringWriter())
                {
                    var serializer = new XmlSerializer(productInfo.GetType());
                    serializer.Serialize(textWriter, productInfo);
                    strSerializedString.Append(textWriter.ToString());
                }
                // The full XML is copied into the log on every successful call.
                sbLog.Append("Serialized class return string:" + strSerializedString.ToString());
                return strSerializedString;
            }
            catch (Exception ex)
            {
                sbLog.Append("Error in Serialize class XMLSerialize():"+ex);
                return strSerializedString;
            }
        }

        /// <summary>
        ///     This method is required in the external API of external vendor.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static ProductInfo XMLDeserialize(string xml)
        {
            StringReader strReader = null;
            XmlTextReader xmlReader = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ProductInfo));
                strReader = new StringReader(xml);
                xmlReader = new XmlTextReader(strReader);
                // DTDs are rejected and no resolver is set, so the input cannot pull in external
                // entities or documents while it is read.
                xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                xmlReader.XmlResolver = null;
                return (ProductInfo)serializer.Deserialize(xmlReader);
            }
            catch (Exception)
            {
                // Malformed XML or a root element that does not match ProductInfo yields null, so
                // callers must check for it.
                return null;
            }
            finally
            {
                // Both readers are closed in the finally block, whether deserialization succeeded
                // or failed.
                if (strReader != null)
                    strReader.Close();
                if (xmlReader != null)
                    xmlReader.Close();
            }
        }
        #endregion
    }
}
