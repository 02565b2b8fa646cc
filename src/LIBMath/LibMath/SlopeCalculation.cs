/*
 * Computes a least-squares slope per tag over a sliding window of recent samples, expressed per
 * second. The public overloads build a SlopeKey from an index or a tag number plus a window size
 * and a recalculation period. The private CalcSlope creates a SlopeCalculator on first use, and
 * Reset discards them all. Each SlopeCalculator stores samples in a ring buffer and measures the
 * time step once, from its first two samples. It refits the line only on every CalcInterval-th
 * sample and returns the last fitted slope in between.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics;

namespace MelviRix.Math
{
    internal class SlopeCalculation
    {
        /// <summary>
        /// タグ毎の計算用オブジェクトリストのディクショナリ
        /// </summary>
        private Dictionary<SlopeKey, SlopeCalculator> calculatorDict =
            new Dictionary<SlopeKey, SlopeCalculator>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SlopeCalculation()
        {
        }

        /// <summary>
        /// 変化勾配の計算
        /// </summary>
        /// <param name="tagIndex">タグインデックス</param>
        /// <param name="value">計算対象値</param>
        /// <param name="dataTime">データ収集日時</param>
        /// <returns>変化勾配計算結果</returns>
        public double CalcSlope(double tagIndex, double windowSize, double calcInterval, double value, DateTime dataTime)
        {
            // windowSize and calcInterval are truncated to int. A key built from a tag number uses
            // index -1, and a key built from an index uses an empty tag number.
            SlopeKey key = new SlopeKey((int)tagIndex, "", (int)windowSize, (int)calcInterval);
            return this.CalcSlope(key, value, dataTime);
        }

        /// <summary>
        /// 変化勾配の計算
        /// </summary>
        /// <param name="tagNo">タグno</param>
        /// <param name="value">計算対象値</param>
        /// <param name="dataTime">データ収集日時</param>
        /// <returns>変化勾配計算結果</returns>
        public double CalcSlope(string tagNo, double windowSize, double calcInterval, double value, DateTime dataTime)
        {
            SlopeKey key = new SlopeKey(-1, tagNo, (int)windowSize, (int)calcInterval);
            return this.CalcSlope(key, value, dataTime);
        }

        /// <summary>
        /// すべての変化勾配用データをクリアする
        /// </summary>
        public void Reset()
        {
            this.calculatorDict.Clear();
        }

        /// <summary>
        /// 変化勾配の計算
        /// </summary>
        /// <param name="tagIndex">タグキー</param>
        /// <param name="value">計算対象値</param>
        /// <param name="dataTime">データ収集日時</param>
        /// <returns>変化勾配計算結果</returns>
        private double CalcSlope(SlopeKey key, double value, DateTime dataTime)
        {
            // Both sizes must be positive for a calculator to exist; otherwise the key stays
            // unregistered and the result is NaN on every call.
            double ret = double.NaN;

            // 計算タグが登録されていない場合、登録する
            if (!this.calculatorDict.ContainsKey(key)
                && key.WindowSize > 0
                && key.CalcInterval > 0)
            {
                SlopeCalculator calculator = new SlopeCalculator(key.WindowSize, key.CalcInterval);
                this.calculatorDict.Add(key, calculator);
            }

            if (this.calculatorDict.ContainsKey(key))
            {
                // 計算タグ用オブジェクトに計算対象値を追加し、計算結果を取得する
                ret = this.calculatorDict[key].Calc(value, dataTime);
            }

            return ret;
        }

        /// <summary>
        /// 計算キー
        /// </summary>
        private class SlopeKey : IEquatable<SlopeKey>
        {
            // タグインデックス
            private int tagIndex;

            // タグno
            private string tagNo;

            /// <summary>
            /// 計算用データ数
            /// </summary>
            public int WindowSize { get; private set; }

            /// <summary>
            /// 計算周期
            /// </summary>
            public int CalcInterval { get; private set; }

            public SlopeKey(int tagIndex, string tagNo, int windowSize, int calcInterval)
            {
                this.tagIndex = tagIndex;
                this.tagNo = tagNo;
                this.WindowSize = windowSize;
                this.CalcInterval = calcInterval;
            }

            /// <summary>
            /// Equality and GetHashCode use all four fields, so the same tag with a different
            /// window or period gets its own calculator.
            /// </summary>
            public bool Equals(SlopeKey other)
            {
                bool ret = false;

                if (this != null && other != null)
                {
                    ret = this.tagIndex == other.tagIndex &&
                        this.tagNo.CompareTo(other.tagNo) == 0 &&
                        this.WindowSize == other.WindowSize &&
                        this.CalcInterval == other.CalcInterval;
                }
                else if (this == null && other == null)
                {
                    ret = true;
                }

                return ret;
            }

            public override bool Equals(System.Object obj)
            {
                if (obj == null || !this.GetType().Equals(obj.GetType()))
                {
                    return false;
                }
                else
                {
                    return Equals((SlopeKey)obj);
                }
            }

            public override int GetHashCode()
            {
                int hash = this.tagIndex.GetHashCode();
                hash = this.tagNo.GetHashCode() ^ hash;
                hash = this.WindowSize.GetHashCode() ^ hash;
                hash = this.CalcInterval.GetHashCode() ^ hash;
                return hash;
            }
        }

        /// <summary>
        /// 計算対象値蓄積と変化勾配計算
        /// </summary>
        private class SlopeCalculator
        {
            private readonly int WindowSize;
            private readonly int CalcInterval;
            private double[] dataBuffer;
            /// <summary>
            /// Zero-based number of the last stored sample; it is -1 before any sample, so the
            /// first sample makes it 0.
            /// </summary>
            private Int64 dataNo;
            /// <summary>
            /// Set once, from the gap between the first and second samples, and reused for every
            /// later fit even if later samples arrive at other spacings.
            /// </summary>
            private TimeSpan timeInterval;
            private int nextDataIndex;
            /// <summary>
            /// Last fitted slope, returned unchanged between recalculations; it is NaN until the
            /// first fit.
            /// </summary>
            private double preResult;
            private DateTime preProcessDataTime;

            public SlopeCalculator(int windowSize,int calcInterval)
            {
                this.dataBuffer = new double[windowSize];
                this.WindowSize = windowSize;
                this.CalcInterval = calcInterval;
                this.dataNo = -1;
                this.nextDataIndex = 0;
                this.preResult = double.NaN;
                this.preProcessDataTime = DateTime.MinValue;
            }

            /// <summary>
            /// 変化勾配の計算
            /// </summary>
            /// <param name="value">計算対象値</param>
            /// <param name="dataTime">データ収集日時</param>
            /// <returns>変化勾配計算結果</returns>
            public double Calc(double value, DateTime dataTime)
            {
                // 収集日時が前回処理したデータと同じ場合、データバッファを更新せず前回の計算結果を返す
                if (dataTime != this.preProcessDataTime)
                {
                    // データ蓄積
                    this.dataBuffer[this.nextDataIndex] = value;
                    this.nextDataIndex++;
                    if (this.nextDataIndex >= this.WindowSize)
                    {
                        this.nextDataIndex = 0;
                    }
                    // dataNo counts samples from 0. A fit runs when dataNo + 1 is a multiple of
                    // CalcInterval and at least two samples exist. With CalcInterval 3 that is the
                    // 3rd, 6th and 9th sample, and so on; with CalcInterval 1 it is every sample
                    // from the 2nd on.
                    this.dataNo++;

                    //データ蓄積タイ間隔を求める
                    if (this.dataNo == 1)
                    {
                        // At dataNo 1, preProcessDataTime still holds the first sample's time, so
                        // this is the gap from the first sample to the second.
                        this.timeInterval = dataTime- this.preProcessDataTime;
                    }


                    // 指定されたデータ周期毎に変化勾配計算
                    if ((((this.dataNo + 1) % CalcInterval) == 0) && (this.dataNo >= 1))
                    {
                        // 変化勾配計算
                        this.preResult = CalcSlope(this.dataBuffer, GetDataStartIndex(), GetDataCount(),this.timeInterval.TotalSeconds);
                    }


                    // 確認用に処理日時を保存する
                    this.preProcessDataTime = dataTime;
                }

                return this.preResult;
            }

            /// <summary>
            /// データ・バッファが全データで満たされたか
            /// </summary>
            /// <returns>計算用データが全て溜まったらTrue</returns>
            private bool IsBufferFull()
            {
                // True once WindowSize samples have been stored; with WindowSize 4, that is from
                // the 4th sample (dataNo 3) on.
                return (this.dataNo + 1) >= this.WindowSize;
            }

            /// <summary>
            /// 計算に用いるデータ数
            /// </summary>
            /// <returns>データ数</returns>
            private int GetDataCount()
            {
                if (this.IsBufferFull())
                {
                    return this.WindowSize;
                }
                else
                {
                    return (int)this.dataNo + 1;
                }
            }

            /// <summary>
            /// データ先頭INDEXを返す
            /// </summary>
            /// <returns>データ先頭INDEX</returns>
            private int GetDataStartIndex()
            {
                if (this.IsBufferFull())
                {
                    // Once the buffer is full, the slot about to be overwritten holds the oldest
                    // sample. With WindowSize 4 after 6 samples, nextDataIndex is 2 and the window
                    // reads slots 2, 3, 0, 1.
                    return this.nextDataIndex;
                }
                else
                {
                    return 0;
                }
            }

            /// <summary>
            /// 最小二乗法による直線式の傾きを求める
            /// </summary>
            /// <param name="values">データ</param>
            /// <param name="startIndex">開始INDEX</param>
            /// <param name="dataCount">データ数</param>
            /// <param name="intervalSec">データ間隔の間隔(Time)</param>
            /// <returns>変化勾配</returns>
            private double CalcSlope(double[] values, int startIndex, int dataCount,double intervalSec)
            {
                // Fit.Line returns (intercept, slope) with x measured in sample steps, so Item2 is
                // the change per sample. Dividing by intervalSec turns it into change per second:
                // values 10, 12, 14 with a 2 s step give 2 / 2 = 1 per second. With fewer than two
                // finite values the result stays NaN.
                double ret = double.NaN;

                List<double> ydata = new List<double>();
                List<double> xdata = new List<double>();

                // 有効データのみ配列に格納する
                for (int i = 0; i < dataCount; i++)
                {
                    // The modulo wraps the read past the end of the ring. x is the position in the
                    // window rather than a time, so gaps left by skipped NaN or infinite values
                    // keep their spacing.
                    double v = values[(startIndex + i) % values.Length];
                    if (!double.IsInfinity(v) && !double.IsNaN(v))
                    {
                        xdata.Add(i);
                        ydata.Add(v);
                    }
                }

                // 有効なデータが２個以上の場合のみ
                if (xdata.Count > 1)
                {
                    // 最小二乗法による直線の式を求め、変化勾配を計算する
                    ret = Fit.Line(xdata.ToArray(), ydata.ToArray()).Item2 / intervalSec;
                }

                return ret;
            }
        }
    }
}
