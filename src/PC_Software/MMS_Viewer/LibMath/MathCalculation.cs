/*
 * Evaluates math-channel expressions with a Jace CalculationEngine. The engine is extended with
 * constants and functions that read tag data, alarm flags, TLOG statistics, moving averages and
 * slopes through an IDataAccess, and with functions that raise recording and integration events.
 * Setup must run before evaluation because it binds the data access, TLOG and alarm calculators
 * and registers constants and functions. CalculateExpression evaluates one math tag per call, but
 * only while Status is Running. It then derives a data status from the value, feeds the result to
 * TLOG and lets the alarm calculator adjust the status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Jace;
using Jace.Execution;

using MelviRix.Data.Core;

namespace MelviRix.Math
{
    /// <summary>
    /// Carries the raw-recording start and length, either from StartRecordRaw or from the
    /// startrecordraw expression function after truncation to int.
    /// </summary>
    public class StartRecordRawArgs : EventArgs
    {
        public int Start { get; set; }
        public int Length { get; set; }
    }

    public partial class MathCalculation
    {
        protected CalculationEngine calculator;
        protected IDataAccess dataAccess;
        private TLOGCalculation tlogCalc;
        private AlarmCalculator alarmCalc;
        private MovingAverageCalculation MACalc;
        private SlopeCalculation slopeCalc;
        public MathStatus Status { get; private set; }
        protected List<TagConfig> tagList;
        /// <summary>
        /// This is the measurement tag count. Adding it to a math tag position gives the combined
        /// index used by the TLOG and alarm calculators.
        /// </summary>
        private int mathTagIndexOffset;

        /// <summary>
        /// Each event can be raised by its public method and by the matching expression function; a
        /// null handler is skipped.
        /// </summary>
        public EventHandler ResetMathEvent;
        public EventHandler StartRecordEvent;
        public EventHandler StopRecordEvent;
        public EventHandler<StartRecordRawArgs> StartRecordRawEvent;
        public EventHandler StopRecordRawEvent;
        public EventHandler StartIntegrateEvent;
        public EventHandler StopIntegrateEvent;
        /// <summary>
        /// Set just before each expression is evaluated so the tlog* functions return statistics
        /// for the math tag being computed.
        /// </summary>
        protected int currentMathTagIndex = -1;

        public MathCalculation(bool isDoubleNaNPickOut = false)
        {
            // The engine interprets expressions and parses numbers with the current culture, so
            // the decimal separator in expressions follows system settings.
            calculator = new CalculationEngine(System.Globalization.CultureInfo.CurrentCulture, ExecutionMode.Interpreted, true, false, true, isDoubleNaNPickOut);
            dataAccess = null;
            tlogCalc = null;
            alarmCalc = null;
            tagList = null;
            Status = MathStatus.None;

            MACalc = new MovingAverageCalculation();
            slopeCalc = new SlopeCalculation();
        }

        /// <summary>
        /// Status becomes Stop, so CalculateExpression returns NaN until StartMath is called.
        /// </summary>
        public virtual void Setup(List<TagConfig> tagList, IDataAccess dataAccess
            , TLOGCalculation tlogCalc, AlarmCalculator alarmCalc
            , int mathTagIndexOffset)
        {
            this.dataAccess = dataAccess;
            this.tlogCalc = tlogCalc;
            this.alarmCalc = alarmCalc;
            this.tagList = tagList;
            this.Status = MathStatus.Stop;
            this.mathTagIndexOffset = mathTagIndexOffset;

            // The fields must be assigned first, because RegisteConsts reads the interval from
            // dataAccess and the registered lambdas capture these fields.
            RegisteConsts();
            RegisteFunctions();
        }

        public void UpdateMathExpression(int mathTagIndex, string expression, bool expressionValid)
        {
            // Out-of-range indices are ignored silently.
            if (mathTagIndex >= 0 && mathTagIndex < tagList.Count)
            {
                tagList[mathTagIndex].expression = expression;
                tagList[mathTagIndex].expressionValid = expressionValid;
            }
        }

        public virtual void StartMath(bool reset)
        {
            // Reset runs before the state changes to Running, so the first evaluation starts from
            // cleared TLOG and moving-average state.
            if(reset) ResetMath();
            SetStatus(MathStatus.Running);
        }

        public virtual void StopMath()
        {
            SetStatus(MathStatus.Stop);
        }

        public virtual void ResetMath()
        {
            tlogCalc.ResetTLOG();
            MACalc.Reset();
        }

        /// <summary>
        /// Hook run by MathEngine.Calculate before the per-tag loop for each sample; PostCalculate
        /// runs after it.
        /// </summary>
        public virtual void PrevCalculate() { }

        public virtual void PostCalculate() { }

        public virtual Tuple<double, UInt16> CalculateExpression(int mathTagIndex, DateTime time)
        {
            // Default result is NaN with status 0. It is used whenever no evaluation happens.
            Tuple<double, UInt16> calcValue = new Tuple<double, UInt16>(double.NaN, 0);

            if (Status == MathStatus.Running)
            {
                var tag = tagList[mathTagIndex];
                if (tag.expressionValid)
                {
                    double tmpValue = double.NaN;
                    UInt16 tmpStatus = 0;

                    currentMathTagIndex = mathTagIndex;

                    try {
                        // Any evaluation exception leaves tmpValue as NaN, which then gets NaN
                        // status and still flows into TLOG and alarms.
                        tmpValue = calculator.Calculate(tag.expression);
                    }
                    catch(Exception) {

                    }
                    tmpStatus = CalcDataStatus(tmpValue);

                    // The math tag's own value is fed to TLOG under its combined index, matching
                    // how measurement tags are fed in MathEngine.Calculate.
                    CalculateTLOG(mathTagIndex + mathTagIndexOffset, tmpValue, time);
                    // The alarm calculator receives the derived status and returns the status to
                    // store, which may differ from the input.
                    tmpStatus = alarmCalc.Calculate(mathTagIndex + mathTagIndexOffset, tmpValue, tmpStatus, time);

                    calcValue = new Tuple<double, UInt16>(tmpValue, tmpStatus);
                }
                else
                {
                    // An invalid expression yields NaN with NaN status instead of status 0.
                    calcValue = new Tuple<double,UInt16>(calcValue.Item1, CalcDataStatus(calcValue.Item1));
                }
            }
            else
            {
                calcValue = new Tuple<double, UInt16>(calcValue.Item1, CalcDataStatus(calcValue.Item1));
            }

            return calcValue;
        }

        public void StartRecord(){
            if (StartRecordEvent != null)
                StartRecordEvent(this, null);
        }

        public void StopRecord(){
            if (StopRecordEvent != null)
                StopRecordEvent(this, null);
        }

        /// <summary>
        /// The arguments are passed through unchanged.
        /// </summary>
        public void StartRecordRaw(int start, int length){
            if (StartRecordRawEvent != null)
                StartRecordRawEvent(this, new StartRecordRawArgs() { Length = length, Start = start });
        }

        public void StopRecordRaw(){
            if (StopRecordRawEvent != null)
                StopRecordRawEvent(this, null);
        }

        public void StartIntegrate(){
            if (StartIntegrateEvent != null)
                StartIntegrateEvent(this, null);
        }

        public void StopIntegrate(){
            if (StopIntegrateEvent != null)
                StopIntegrateEvent(this, null);
        }

        public void CalculateTLOG(int tagIndex, double value, DateTime time)
        {
            tlogCalc.Calculate(tagIndex, value, time);
        }

        public HashSet<int> GetTLOGNeedCalculateTagIndexs()
        {
            return tlogCalc.GetNeedCalculateTagIndexs();
        }

        protected virtual void RegisteConsts()
        {
            // POver and MOver equal double.MaxValue and double.MinValue, which CalcDataStatus maps
            // to Over and Under.
            calculator.AddConstant("NaN", double.NaN);
            calculator.AddConstant("POver", double.MaxValue);
            calculator.AddConstant("MOver", double.MinValue);
            // The interval is captured as a constant once, at setup; later interval changes are
            // not seen by expressions.
            calculator.AddConstant("interval", dataAccess.GetInterval());
        }

        protected virtual void RegisteFunctions()
        {
            // The action functions return 1.0 so they can appear inside arithmetic expressions.
            calculator.AddFunction("resetmath", () =>
            {
                if (ResetMathEvent != null)
                    ResetMathEvent(this, null);

                return 1.0;
            });

            calculator.AddFunction("startrecord", () =>
            {
                if (StartRecordEvent != null)
                    StartRecordEvent(this, null);

                return 1.0;
            });

            calculator.AddFunction("stoprecord", () =>
            {
                if (StopRecordEvent != null)
                    StopRecordEvent(this, null);

                return 1.0;
            });

            calculator.AddFunction("startrecordraw", (double start, double length) =>
            {
                if (StartRecordRawEvent != null)
                    StartRecordRawEvent(this, new StartRecordRawArgs() { Length = (int)length, Start = (int)start });

                return 1.0;
            });

            calculator.AddFunction("stoprecordraw", () =>
            {
                if (StopRecordRawEvent != null)
                    StopRecordRawEvent(this, null);

                return 1.0;
            });

            calculator.AddFunction("startintegrate", () =>
            {
                if (StartIntegrateEvent != null)
                    StartIntegrateEvent(this, null);

                return 1.0;
            });

            calculator.AddFunction("stopintegrate", () =>
            {
                if (StopIntegrateEvent != null)
                    StopIntegrateEvent(this, null);

                return 1.0;
            });

            // Functions ending in __s take a tag number string and resolve it with GetTagIndex.
            // The plain forms take a numeric index truncated to int.
            calculator.AddFunction("tag", (double tagIndex) =>
            {
                return dataAccess.GetNewestTagData((int)tagIndex);
            });

            calculator.AddFunction("tag__s", (string tagNo) =>
            {
                return dataAccess.GetNewestTagData(dataAccess.GetTagIndex(tagNo));
            });

            calculator.AddFunction("pretag", (double tagIndex) =>
            {
                return dataAccess.GetPreTagData((int)tagIndex);
            });

            calculator.AddFunction("pretag__s", (string tagNo) =>
            {
                return dataAccess.GetPreTagData(dataAccess.GetTagIndex(tagNo));
            });

            // With no arguments, GetNewestTagAlarm checks all tags at all levels.
            calculator.AddFunction("alarm", () =>
            {
                return dataAccess.GetNewestTagAlarm();
            });

            calculator.AddFunction("alarm1", (double tagIndex) =>
            {
                return dataAccess.GetNewestTagAlarm((int)tagIndex);
            });

            calculator.AddFunction("alarm1__s", (string tagNo) =>
            {
                return dataAccess.GetNewestTagAlarm(dataAccess.GetTagIndex(tagNo));
            });
            
            calculator.AddFunction("alarm2", (double tagIndex, double alarmLevel) =>
            {
                return dataAccess.GetNewestTagAlarm((int)tagIndex, (int)alarmLevel);
            });

            calculator.AddFunction("alarm2__s", (string tagNo, double alarmLevel) =>
            {
                return dataAccess.GetNewestTagAlarm(dataAccess.GetTagIndex(tagNo), (int)alarmLevel);
            });

            // The argument is not read here. MathEngine.Setup uses the tag found in the expression
            // to register TLOG for this math tag, and at evaluation the statistics are looked up
            // by currentMathTagIndex.
            calculator.AddFunction("tlogmax", (double tagIndex) =>
            {
                return tlogCalc.GetMax(currentMathTagIndex);
            });

            calculator.AddFunction("tlogmax__s", (string tagNo) =>
            {
                return tlogCalc.GetMax(currentMathTagIndex);
            });

            calculator.AddFunction("tlogmin", (double tagIndex) =>
            {
                return tlogCalc.GetMin(currentMathTagIndex);
            });

            calculator.AddFunction("tlogmin__s", (string tagNo) =>
            {
                return tlogCalc.GetMin(currentMathTagIndex);
            });

            calculator.AddFunction("tlogpp", (double tagIndex) =>
            {
                return tlogCalc.GetPP(currentMathTagIndex);
            });

            calculator.AddFunction("tlogpp__s", (string tagNo) =>
            {
                return tlogCalc.GetPP(currentMathTagIndex);
            });

            calculator.AddFunction("tlogsum", (double tagIndex) =>
            {
                return tlogCalc.GetSum(currentMathTagIndex);
            });

            calculator.AddFunction("tlogsum__s", (string tagNo) =>
            {
                return tlogCalc.GetSum(currentMathTagIndex);
            });

            calculator.AddFunction("tlogave", (double tagIndex) =>
            {
                return tlogCalc.GetAve(currentMathTagIndex);
            });

            calculator.AddFunction("tlogave__s", (string tagNo) =>
            {
                return tlogCalc.GetAve(currentMathTagIndex);
            });

            calculator.AddFunction("movave", (double tagIndex, double windowSize) =>
            {
                // Moving-average state is keyed by the numeric index, or by the tag number string
                // in the __s form, so tag(3) and the same tag by name keep separate windows.
                return MACalc.CalcMovingAverage(tagIndex, windowSize, dataAccess.GetNewestTagData((int)tagIndex), dataAccess.GetNewestDataTime());
            });

            calculator.AddFunction("movave__s", (string tagNo, double windowSize) =>
            {
                return MACalc.CalcMovingAverage(tagNo, windowSize, dataAccess.GetNewestTagData(dataAccess.GetTagIndex(tagNo)), dataAccess.GetNewestDataTime());
            });

            calculator.AddFunction("slope", (double tagIndex, double windowSize, double calcInterval) =>
            {
                // Slope receives the newest value and sample time on each evaluation, together
                // with the window size and calculation interval.
                return slopeCalc.CalcSlope(tagIndex, windowSize, calcInterval, dataAccess.GetNewestTagData((int)tagIndex), dataAccess.GetNewestDataTime());
            });

            calculator.AddFunction("slope__s", (string tagNo, double windowSize, double calcInterval) =>
            {
                return slopeCalc.CalcSlope(tagNo, windowSize, calcInterval, dataAccess.GetNewestTagData(dataAccess.GetTagIndex(tagNo)), dataAccess.GetNewestDataTime());
            });
        }

        private UInt16 CalcDataStatus(double value)
        {
            UInt16 status = 0;
            // This first branch also catches both infinities, so the Over and Under results come
            // only from exactly double.MaxValue and double.MinValue, e.g. the POver and MOver
            // constants.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                status = (UInt16)DataStatus.NaN;
            }
            else if (double.IsPositiveInfinity(value) || value == double.MaxValue)
            {
                status = (UInt16)DataStatus.Over;
            }
            else if (double.IsNegativeInfinity(value) || value == double.MinValue)
            {
                status = (UInt16)DataStatus.Under;
            }
            else
            {
                status = (UInt16)DataStatus.Good;
            }

            return status;
        }

        private void SetStatus(MathStatus status)
        {
            Status = status;
        }
    }
}
