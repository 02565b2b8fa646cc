/*
 * Loads math channel definitions from JSON into TagList. It reads the array at
 * MathSetting.MathChannel and lets each TagConfig parse its own entry. Only entries that parse are
 * kept, and they get consecutive indices. Parse errors are swallowed, so the return value only
 * reports whether the input was non-empty or the file existed.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using Newtonsoft.Json.Linq;

namespace MelviRix.Math
{
    public class MathConfig
    {
        /// <summary>
        /// Cleared at the start of every LoadMathSetting call, so a later load replaces earlier
        /// channels.
        /// </summary>
        public List<TagConfig> TagList;

        public MathConfig()
        {
            TagList = new List<TagConfig>();
        }

        public bool LoadMathSetting(string jsonSetting)
        {
            bool ret = jsonSetting.Length > 0;
            TagList.Clear();

            if (ret)
            {
                Int16 index = 0;
                try
                {
                    // Malformed JSON or a missing MathSetting or MathChannel key throws here and
                    // is caught. TagList is left with whatever was added before the exception, and
                    // true is still returned.
                    var mathChannels = JObject.Parse(jsonSetting)["MathSetting"]["MathChannel"].ToObject<JArray>();

                    foreach (var mathChannel in mathChannels)
                    {
                        TagConfig tag = new TagConfig();
                        if (tag.ParseSetting(mathChannel) == true)
                        {
                            // Indices count only accepted channels: if entry 1 of three is
                            // rejected, entries 0 and 2 get indices 0 and 1.
                            tag.tagInfo.index = index++;
                            TagList.Add(tag);
                        }
                    }
                }
                catch (Exception)
                { }
            }
            return ret;
        }

        public bool LoadMathFile(string configFile)
        {
            // A missing file returns false without touching TagList.
            bool ret = File.Exists(configFile);
            if (ret)
            {
                try
                {
                    string jsonSetting = File.ReadAllText(configFile, Encoding.Default);
                    // If reading throws, ret remains true from File.Exists even though nothing was
                    // loaded.
                    ret = LoadMathSetting(jsonSetting);
                }
                catch (Exception)
                {
                }
            }
            return ret;
        }
    }
}
