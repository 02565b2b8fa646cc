/*
 * Runs a set of math expressions over a CSV file and prints the results for each row. The first
 * CSV row gives the tag numbers and each later row is one scan. Each row is packed into a
 * status-plus-float scan and appended to an in-memory provider. After each append,
 * MathEngine.Execute runs and the newest value and alarm levels of every result tag are printed.
 * The result tags come from the provider returned by Setup. Main returns 1 if fewer than two
 * arguments are given or the settings file does not load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Math;

namespace MathExample
{
    /// <summary>
    /// ビューアの役割: 計測スキャンを DataProvider に入れ、演算チャンネルを計算して表示する
    /// 使い方: MathExample SETTING.json DATA.csv
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: MathExample SETTING.json DATA.csv");
                return 1;
            }

            string[] lines = File.ReadAllLines(args[1]);
            string[] tagNos = lines[0].Split(',');
            List<TagInfo> tags = new List<TagInfo>();
            for (int i = 0; i < tagNos.Length; i++)
            {
                string tagNo = tagNos[i].Trim();
                // The column position serves as the tag index, device channel number and channel
                // number, so the CSV column order fixes the scan layout.
                tags.Add(new TagInfo { index = (short)i, devChNo = i, tagNo = tagNo, channelInfo = new ChannelInfo { no = i, tagNo = tagNo } });
            }
            // maxDataNum is the full line count, header included, so no data row is ever evicted.
            // With the status word enabled, each channel takes 6 bytes, which matches the layout
            // ToScan builds.
            MemDataProvider measProvider = new MemDataProvider(tags, 0, new DateTime(2026, 1, 1), 1.0, lines.Length, true, false);

            MathConfig config = new MathConfig();
            if (!config.LoadMathFile(args[0]))
            {
                Console.WriteLine("math setting not loaded: " + args[0]);
                return 1;
            }

            MathCalculation mathCalc = new MathCalculation();
            mathCalc.ResetMathEvent += (sender, e) => Console.WriteLine("event: resetmath");
            mathCalc.StartRecordEvent += (sender, e) => Console.WriteLine("event: startrecord");
            mathCalc.StopRecordEvent += (sender, e) => Console.WriteLine("event: stoprecord");
            mathCalc.StartRecordRawEvent += (sender, e) => Console.WriteLine("event: startrecordraw " + e.Start + " " + e.Length);
            mathCalc.StopRecordRawEvent += (sender, e) => Console.WriteLine("event: stoprecordraw");
            mathCalc.StartIntegrateEvent += (sender, e) => Console.WriteLine("event: startintegrate");
            mathCalc.StopIntegrateEvent += (sender, e) => Console.WriteLine("event: stopintegrate");

            MathEngine engine = new MathEngine();
            IDataProvider resultProvider = engine.Setup(measProvider, config, mathCalc);
            foreach (TagConfig tag in config.TagList)
            {
                if (!tag.expressionValid)
                {
                    Console.WriteLine("invalid expression: " + tag.tagInfo.tagNo + " = " + tag.expression);
                }
            }

            DataProviderAccess access = new DataProviderAccess(resultProvider);
            engine.StartMath();
            for (int line = 1; line < lines.Length; line++)
            {
                // Data row 1 becomes scan no 0, matching the provider's origin no of 0, so scan
                // times run from the origin time in 1-second steps.
                long no = line - 1;
                // ToScan is given the header's column count, so a short row still yields a
                // full-size scan, with the missing cells set to NaN.
                measProvider.AppendData(no, ToScan(lines[line], tagNos.Length));
                // Execute is called once per appended scan, before the newest values are read
                // below.
                engine.Execute();

                StringBuilder text = new StringBuilder(no.ToString());
                for (int i = 0; i < resultProvider.TagNum; i++)
                {
                    text.Append(" " + resultProvider.Tags[i].tagNo + "=" + access.GetNewestTagData(i).ToString("G7", CultureInfo.InvariantCulture));
                    for (int level = 0; level < TagConfig.AlarmLevelCount; level++)
                    {
                        // Each alarm level that is on adds "!level" after the value. For example,
                        // with levels 0 and 2 on, "T1=12.5" prints as "T1=12.5!0!2".
                        if (access.GetNewestTagAlarm(i, level) > 0)
                        {
                            text.Append("!" + level);
                        }
                    }
                }
                Console.WriteLine(text);
            }
            return 0;
        }

        /// <summary>
        /// CSVの1行をスキャン (タグ毎に UInt16 ステータスワード + float32) にする。空欄は NaN
        /// </summary>
        static byte[] ToScan(string line, int tagNum)
        {
            string[] cells = line.Split(',');
            // Each tag takes 6 bytes: a 2-byte status word, then a 4-byte float. Tag 1, for
            // example, has its status at bytes 6–7 and its value at bytes 8–11.
            byte[] scan = new byte[tagNum * 6];
            for (int i = 0; i < tagNum; i++)
            {
                string cell = (i < cells.Length) ? cells[i].Trim() : "";
                // An empty or missing cell gives NaN. Text that is not a number makes float.Parse
                // throw, which is not caught here.
                float value = (cell.Length > 0) ? float.Parse(cell, CultureInfo.InvariantCulture) : float.NaN;
                // A cell holding "NaN" also parses to NaN, so it gets the NaN status just like an
                // empty cell.
                UInt16 status = (UInt16)(float.IsNaN(value) ? DataStatus.NaN : DataStatus.Good);
                // BitConverter writes in the machine's byte order, the same order MemChannel uses
                // when it reads these bytes back.
                Array.Copy(BitConverter.GetBytes(status), 0, scan, i * 6, 2);
                Array.Copy(BitConverter.GetBytes(value), 0, scan, i * 6 + 2, 4);
            }
            return scan;
        }
    }
}
