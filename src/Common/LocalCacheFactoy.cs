/*
 * Saves objects and lists as XML files and loads them back, with every path resolved against the
 * application base directory. ListToFile writes a List<T> that ListFromFile reads back, and both
 * let exceptions reach the caller. ToFile writes a single object that FromFile reads back, and
 * both first create a missing file and catch every exception. After catching one, FromFile returns
 * default(T).
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

#endregion

namespace Common
{
    public abstract class LocalCacheFactoy
    {
        public static List<T> ListFromFile<T>(string path)
        {

            var xmlSerializer = new XmlSerializerFactory().CreateSerializer(typeof(List<T>), new Type[] { typeof(T) });

            using (FileStream fs = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)))
            {
                var obj = xmlSerializer.Deserialize(fs);

                // A null result from Deserialize becomes an empty list rather than null.
                return obj == null ? new List<T>() : (List<T>)obj;
            }
        }

        public static void ListToFile<T>(string path, List<T> obj)
        {
            var xmlSerializer = new XmlSerializerFactory().CreateSerializer(typeof(List<T>), new Type[] { typeof(T) });

            // FileMode.Create truncates an existing file, so the new list replaces the previous
            // contents entirely.
            using (var fs = File.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path), FileMode.Create))
            {
                xmlSerializer.Serialize(fs, obj);
                fs.Flush();
            }
        }
        public static T FromFile<T>(string path)
        {
            // A missing file is created empty and closed at once, so the OpenRead below can open
            // it. Deserializing an empty file throws, and the catch then ends in default(T).
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)))
                File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)).Close();

            var xmlSerializer = new XmlSerializerFactory().CreateSerializer(typeof(T));

            try
            {
                using (FileStream fileStream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)))
                {
                    var obj = xmlSerializer.Deserialize(fileStream);
                    // A null result gives default(T), for example null for a class or 0 for int.
                    return (obj != null ? (T)obj : default(T));
                }
            }
            catch (Exception e)
            {
                StringBuilder sbf = new StringBuilder();
                sbf.AppendLine(e.Message);
                sbf.AppendLine();
                sbf.AppendFormat("{0}", path);
                sbf.AppendLine();
                sbf.AppendFormat("{0}", AppDomain.CurrentDomain.BaseDirectory);
            }
            return default(T);
        }

        public static void ToFile<T>(string path, T obj)
        {
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)))
                File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)).Close();

            var xmlSerializer = new XmlSerializerFactory().CreateSerializer(typeof(T));

            try
            {
                // The XML declaration is left out and text is encoded as UTF-8. XmlWriter.Create
                // overwrites any existing file at this path.
                using (var xmlWriter = XmlWriter.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path), new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = Encoding.UTF8 }))
                {
                    xmlSerializer.Serialize(xmlWriter, obj);
                }
            }
            catch (Exception e)
            {
                StringBuilder sbf = new StringBuilder();
                sbf.AppendLine(e.Message);
                sbf.AppendLine();
                sbf.AppendFormat("{0}", path);
                sbf.AppendLine();
                sbf.AppendFormat("{0}", AppDomain.CurrentDomain.BaseDirectory);
            }
            return;
        }
    }
}
