/*
 * Keeps a moving average per tag and window size, fed one sample per call. The public overloads
 * turn a numeric tag index or a tag number into an MAKey. The private CalcMovingAverage creates an
 * MACalculator for a new key on first use and forwards the sample, and Reset drops every
 * calculator so averaging starts over. MACalculator holds a ring buffer plus a running sum and a
 * count of finite values, so each update does a fixed amount of work whatever the window size.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Math
{
    /// <summary>
    /// 移動平均計算クラス
    /// </summary>
    internal class MovingAverageCalculation
    {
        /// <summary>
        /// タグ毎の計算用オブジェクトリストのディクショナリ
        /// </summary>
        private Dictionary<MAKey, MACalculator> calculatorDict =
            new Dictionary<MAKey, MACalculator>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MovingAverageCalculation()
        {
        }

        /// <summary>
        /// 移動平均の計算
        /// </summary>
        /// <param name="tagIndex">タグインデックス</param>
        /// <param name="value">計算対象値</param>
        /// <param name="dataTime">データ収集日時</param>
        /// <returns>移動平均計算結果</returns>
        public double CalcMovingAverage(
            double tagIndex, double windowSize, double value, DateTime dataTime)
        {
            // The double arguments are truncated to int, so 2.9 becomes 2. The empty tagNo here
            // and index -1 in the other overload keep index-based keys and number-based keys
            // apart.
            MAKey key = new MAKey((int)tagIndex, "", (int)windowSize);
            return this.CalcMovingAverage(key, value, dataTime);
        }

        /// <summary>
        /// 移動平均の計算
        /// </summary>
        /// <param name="tagNo">タグno</param>
        /// <param name="value">計算対象値</param>
        /// <param name="dataTime">データ収集日時</param>
        /// <returns>移動平均計算結果</returns>
        public double CalcMovingAverage(
            string tagNo, double windowSize, double value, DateTime dataTime)
        {
            MAKey key = new MAKey(-1, tagNo, (int)windowSize);
            return this.CalcMovingAverage(key, value, dataTime);
        }

        /// <summary>
        /// すべての移動平均用データをクリアする
        /// </summary>
        public void Reset()
        {
            this.calculatorDict.Clear();
        }

        /// <summary>
        /// 移動平均の計算
        /// </summary>
        /// <param name="tagIndex">タグキー</param>
        /// <param name="value">計算対象値</param>
        /// <param name="dataTime">データ収集日時</param>
        /// <returns>移動平均計算結果</returns>
        private double CalcMovingAverage(MAKey key, double value, DateTime dataTime)
        {
            // A window size of 0 or less never gets a calculator, so such keys always return NaN.
            // Different window sizes on the same tag are separate keys with independent buffers.
            double ret = double.NaN;

            // 計算タグが登録されていない場合、登録する
            if (!this.calculatorDict.ContainsKey(key)
                && key.GetDataNum() > 0)
            {
                MACalculator calculator = new MACalculator(key.GetDataNum());
                this.calculatorDict.Add(key, calculator);
            }

            if (this.calculatorDict.ContainsKey(key))
            {
                // 計算タグ用オブジェクトに計算対象値を追加し、計算結果を取得する
                ret = this.calculatorDict[key].Calc(value, dataTime);
            }

            return ret;
        }
    }

    /// <summary>
    /// タグキー
    /// </summary>
    internal class MAKey : IEquatable<MAKey>
    {
        // タグインデックス
        private int tagIndex;

        // タグno
        private string tagNo;

        // 移動平均データ数
        private int windowSize;

        public MAKey(int tagIndex, string tagNo, int windowSize)
        {
            this.tagIndex = tagIndex;
            this.tagNo = tagNo;
            this.windowSize = windowSize;
        }

        /// <summary>
        /// Equal keys need the same index, tag number and window size; GetHashCode mixes the same
        /// three fields so dictionary lookups agree with this.
        /// </summary>
        public bool Equals(MAKey other)
        {
            bool ret = false;

            if (this != null && other != null)
            {
                ret = this.tagIndex == other.tagIndex &&
                    this.tagNo.CompareTo(other.tagNo) == 0 &&
                    this.windowSize == other.windowSize;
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
                return Equals((MAKey)obj);
            }
        }

        public override int GetHashCode()
        {
            int hash = this.tagIndex.GetHashCode();
            hash = this.tagNo.GetHashCode() ^ hash;
            hash = this.windowSize.GetHashCode() ^ hash;
            return hash;
        }

        public int GetDataNum()
        {
            return this.windowSize;
        }
    }

    /// <summary>
    /// 計算対象値蓄積と移動平均計算
    /// バッファ更新と移動平均計算を同時実行することで効率を上げる
    /// </summary>
    internal class MACalculator
    {
        private readonly int WindowSize;
        private double[] dataBuffer;
        /// <summary>
        /// curCount counts the slots written, finite or not, up to WindowSize. validDataCount
        /// counts only the finite values inside the window, and sum holds their total.
        /// </summary>
        private int curCount;
        private int validDataCount;
        private int nextDataIndex;
        private double sum;
        private DateTime preProcessDataTime;

        public MACalculator(int windowSize)
        {
            this.dataBuffer = new double[windowSize];
            this.WindowSize = windowSize;
            this.curCount = 0;
            this.validDataCount = 0;
            this.nextDataIndex = 0;
            this.sum = 0;
            this.preProcessDataTime = DateTime.MinValue;
        }

        /// <summary>
        /// 移動平均の計算
        /// </summary>
        /// <param name="value">計算対象値</param>
        /// <param name="dataTime">データ収集日時</param>
        /// <returns>移動平均計算結果</returns>
        public double Calc(double value, DateTime dataTime)
        {
            // Returns the mean of the finite values among the last WindowSize samples, or NaN when
            // there are none. With WindowSize 3, the samples 1, 2, NaN give a sum of 3 over 2
            // values, which is 1.5. A following 4 evicts the 1 at slot 0, giving (2+4)/2 = 3.
            double ret = double.NaN;

            // 収集日時が前回処理したデータと同じ場合、データバッファを更新せず前回の計算結果を返す
            if (dataTime != this.preProcessDataTime)
            {
                // When the buffer is full, nextDataIndex points at the oldest slot, which is about
                // to be overwritten, so its value leaves the sum first. A non-finite oldest value
                // was never added and so is not subtracted.
                if (this.IsBufferFull())
                {
                    if (this.IsValidData(dataBuffer[this.nextDataIndex]))
                    {
                        this.sum -= dataBuffer[this.nextDataIndex];
                        this.validDataCount--;
                    }
                    this.curCount--;
                }
                // 対象データが有効データの場合、移動平均計算用データの合計値を更新
                if (this.IsValidData(value))
                {
                    this.sum += value;
                    this.validDataCount++;
                }
                this.dataBuffer[this.nextDataIndex++] = value;
                this.curCount++;
                // 移動平均計算データサイズを超えた場合、先頭データを上書きする
                if (this.nextDataIndex >= this.WindowSize)
                {
                    this.nextDataIndex = 0;
                }
                // 確認用に処理日時を保存する
                this.preProcessDataTime = dataTime;
            }

            if (this.validDataCount > 0)
            {
                ret = this.sum / this.validDataCount;
            }

            return ret;
        }

        private bool IsBufferFull()
        {
            return this.curCount == this.WindowSize;
        }

        /// <summary>
        /// NaN and both infinities are left out of the average but still occupy a buffer slot.
        /// </summary>
        private bool IsValidData(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }
    }
}
