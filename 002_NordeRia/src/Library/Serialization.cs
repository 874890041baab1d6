/*
 * Extension methods that turn objects into XML or XAML strings and back. Serialize uses
 * XmlSerializer on the object's runtime type, and Deserialize uses it on T, while ToXAMLString and
 * FromXAMLString go through WPF's XamlWriter and XamlReader. Each method catches every exception,
 * so a failure yields an empty string or default(T) instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Serialization;

namespace NordeRia.Library
{
    public static class Serialization
    {
        /// <summary>
        /// Object must not be null, since its GetType call would throw and the catch would turn
        /// that into an empty string.
        /// </summary>
        public static string Serialize(this object Object)
        {
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(Object.GetType());
                StringBuilder stringBuilder = new();

                using (var writer = XmlWriter.Create(stringBuilder))
                {
                    xmlSerializer.Serialize(writer, Object);
                }

                return stringBuilder.ToString();

            }
            catch (Exception e)
            {
            }

            return string.Empty;
        }

        public static string ToXAMLString(this object Object)
        {

            try
            {

                return XamlWriter.Save(Object);
            }
            catch (Exception e)
            {
            }

            return string.Empty;

        }

        /// <summary>
        /// A XAML root that is not a T makes the cast throw, which is caught, so the caller gets
        /// default(T), null for reference types.
        /// </summary>
        public static T FromXAMLString<T>(this string xaml)
        {
            try
            {
                return (T)XamlReader.Load(System.Xml.XmlReader.Create(new StringReader(xaml)));
            }
            catch (Exception e)
            {
            }

            return default(T);
        }

        public static T Deserialize<T>(this string SerializedString)
        {
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

                using (TextReader textReader = new StringReader(SerializedString))
                {
                    using (XmlReader xmlReader = XmlReader.Create(textReader))
                    {
                        return (T)xmlSerializer.Deserialize(xmlReader);
                    }
                }

            }
            catch (Exception e)
            {
            }

            return default(T);

        }
    }
}
