/*
 * Keeps running max, min, sum and count per output channel over timed windows. RegisteTLOG links
 * an output index to a source tag index with a timeout. Calculate passes each source sample to
 * every output registered on that source. The getters read the current results by output index and
 * return NaN for an unknown index. ResetTLOG restarts every window but keeps the registrations,
 * and ClearTLOG removes them.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Math
{
    public class TLOGCalculation
    {
        //計算対象TLOG値
        Dictionary<int, TLOGValue> calcDict;

        public TLOGCalculation()
        {
            this.calcDict = new Dictionary<int, TLOGValue>();
        }

        /// <summary>
        /// TLOG演算対象の登録
        /// </summary>
        /// <param name="mathTagIndex"></param>
        /// <param name="tagIndex"></param>
        /// <param name="timeout"></param>
        public void RegisteTLOG(int mathTagIndex, int tagIndex, int timeout)
        {
            // A repeated output index is ignored, so the first registration's source tag and
            // timeout stay in effect until ClearTLOG.
            if (!this.calcDict.ContainsKey(mathTagIndex))
            {
                this.calcDict.Add(mathTagIndex, new TLOGValue(tagIndex, mathTagIndex, timeout));
            }
        }

        /// <summary>
        /// TLOG対象のクリア
        /// </summary>
        public void ClearTLOG()
        {
            this.calcDict.Clear();
        }

        /// <summary>
        /// TLOG演算のリセット
        /// </summary>
        public void ResetTLOG()
        {
            foreach (int key in this.calcDict.Keys)
            {
                this.calcDict[key].Reset();
            }
        }

        /// <summary>
        /// TLOG演算
        /// </summary>
        /// <param name="tagIndex"></param>
        /// <param name="value"></param>
        /// <param name="time"></param>
        public void Calculate(int tagIndex, double value, DateTime time)
        {
            // Several outputs may share one source tag, and each one receives the sample.
            foreach (int key in this.calcDict.Keys)
            {
                if (this.calcDict[key].TagIndex == tagIndex)
                {
                    this.calcDict[key].Calculate(value, time);
                }
            }
        }

        /// <summary>
        /// 計算対象タグインデックス一覧を返す
        /// </summary>
        /// <returns></returns>
        public HashSet<int> GetNeedCalculateTagIndexs()
        {
            // The set removes duplicates when several outputs share a source.
            HashSet<int> s = new HashSet<int>();
            foreach (TLOGValue v in this.calcDict.Values)
            {
                s.Add(v.TagIndex);
            }
            return s;
        }

        public double GetMax(int mathTagIndex)
        {
            double ret = double.NaN;
            if (this.calcDict.ContainsKey(mathTagIndex))
            {
                ret = this.calcDict[mathTagIndex].Max;
            }
            return ret;
        }

        public double GetMin(int mathTagIndex)
        {
            double ret = double.NaN;
            if (this.calcDict.ContainsKey(mathTagIndex))
            {
                ret = this.calcDict[mathTagIndex].Min;
            }
            return ret;
        }

        public double GetSum(int mathTagIndex)
        {
            double ret = double.NaN;
            if (this.calcDict.ContainsKey(mathTagIndex))
            {
                ret = this.calcDict[mathTagIndex].Sum;
            }
            return ret;
        }

        /// <summary>
        /// Peak-to-peak is Max minus Min. Before any non-NaN sample both are NaN, so the result is
        /// NaN too.
        /// </summary>
        public double GetPP(int mathTagIndex)
        {
            double ret = double.NaN;
            if (this.calcDict.ContainsKey(mathTagIndex))
            {
                ret = this.calcDict[mathTagIndex].Max - this.calcDict[mathTagIndex].Min;
            }
            return ret;
        }

        /// <summary>
        /// The DataNum check keeps an empty window from dividing its NaN Sum by zero; a Sum of 30
        /// over 4 samples gives 7.5.
        /// </summary>
        public double GetAve(int mathTagIndex)
        {
            double ret = double.NaN;
            if (this.calcDict.ContainsKey(mathTagIndex) && (this.calcDict[mathTagIndex].DataNum > 0))
            {
                ret = this.calcDict[mathTagIndex].Sum / this.calcDict[mathTagIndex].DataNum;
            }
            return ret;
        }

    }
}
