/*
 * Loads, saves and copies the application settings as XML in tvtrec.pref.xml. Read returns
 * defaults only when the file is absent and lets every other error reach the caller. Write
 * serializes to memory before overwriting the file, and it reports failure by returning false
 * instead of throwing. Clone copies the settings through a serialize and deserialize round trip.
 * The static WriteForbidden switch turns Write into a no-op that still reports success.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Media;
using Ixrodor;
using Ixrodor.TvtRec.Configuration;
using Ixrodor.Providers.Twitter;


namespace Ixrodor.TvtRec
{
    [XmlRoot]
    public sealed class Preferences: NotifyPropertyChangedImpl
    {
        /// <summary>
        /// When true, Write leaves the file untouched and returns true. Program sets it before
        /// exiting after the user declines to reset an unreadable file.
        /// </summary>
        public static bool WriteForbidden = false;
        
        [XmlElement] public TwitterSettings Twitter = new TwitterSettings();
        [XmlElement] public NicojkSettings Nicojk = new NicojkSettings();

        [XmlAttribute("userid")] public string UserId { get; set; }
        [XmlAttribute("passwd")] public string Password { get; set; }

        /// <summary>
        /// Only members the XmlSerializer maps survive the copy. Deserializing also assigns
        /// TwitterService.AccessInfo again through TwitterSettings.
        /// </summary>
        public Preferences Clone()
        {
            var serializer = new XmlSerializer(typeof(Preferences));
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, this);
                stream.Position = 0;
                return (Preferences)serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// The path is resolved against the application base directory, not the current working
        /// directory.
        /// </summary>
        private static string PreferenceFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tvtrec.pref.xml");

        /// <summary>
        /// 設定ファイルから設定内容を復元する
        /// </summary>
        /// <returns>設定内容</returns>
        public static Preferences Read()
        {
            // Only FileNotFoundException is handled. Malformed XML and other IO errors propagate,
            // and Program catches them.
            try
            {
                var serializer = new XmlSerializer(typeof(Preferences));
                using (var stream = new FileStream(PreferenceFilePath, FileMode.Open))
                {
                    return (Preferences)serializer.Deserialize(stream);
                }
            }
            catch (FileNotFoundException)
            {
                return new Preferences();
            }
        }

        /// <summary>
        /// このインスタンスの内容を設定ファイルに書き出す
        /// </summary>
        /// <returns>正常に書き出されたかどうか</returns>
        public bool Write()
        {
            if (WriteForbidden)
                return true;
            var serializer = new XmlSerializer(typeof(Preferences));
            try
            {
                // Serializing into memory first means a serialization error is thrown before
                // FileMode.Create truncates the existing file.
                using (var stream = new MemoryStream())
                {
                    serializer.Serialize(stream, this);
                    var bytes = stream.ToArray();
                    using (var file = new FileStream(PreferenceFilePath, FileMode.Create))
                    {
                        Utility.WriteBytes(file, bytes);
                    }
                }

                return true;
            }
            catch
            {
                // Any failure, whether from serialization or file IO, becomes false instead of an
                // exception.
                return false;
            }
        }
    }

}
