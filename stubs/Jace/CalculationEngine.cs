// Jace 計算エンジンの代替 (stand-in): MathCalculation が呼ぶメンバだけを持ち、式の解析と評価は NCalcSync に渡す。
// 式は NCalc の構文で書く (Pow(x, y)、文字列は引用符で囲む)。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using NCalc;
using NCalc.Exceptions;
using NCalc.Handlers;
using NCalc.Helpers;

using Jace.Execution;

namespace Jace.Execution
{
    /// <summary>
    /// 実行モード
    /// </summary>
    public enum ExecutionMode
    {
        Compiled, Interpreted
    }
}

namespace Jace
{
    /// <summary>
    /// 計算エンジン
    /// </summary>
    public class CalculationEngine
    {
        // 文字列引数をとる関数の登録名の接尾辞
        private const string StringFunctionSuffix = "__s";

        private readonly CultureInfo cultureInfo;
        private readonly ExpressionOptions options;
        private readonly bool isDoubleNaNPickOut;
        private readonly Dictionary<string, double> constants =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Func<object[], double>> functions =
            new Dictionary<string, Func<object[], double>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// executionMode, optimizerEnabled and adjustVariableCaseEnabled are ignored in this stub.
        /// Jace uses them to choose compiled or interpreted evaluation, to pre-compute constant
        /// parts of a formula, and to lower-case variable names.
        /// </summary>
        public CalculationEngine(CultureInfo cultureInfo, ExecutionMode executionMode, bool cacheEnabled,
            bool optimizerEnabled, bool adjustVariableCaseEnabled, bool isDoubleNaNPickOut)
        {
            this.cultureInfo = cultureInfo;
            this.options = ExpressionOptions.IgnoreCaseAtBuiltInFunctions | (cacheEnabled ? ExpressionOptions.None : ExpressionOptions.NoCache);
            this.isDoubleNaNPickOut = isDoubleNaNPickOut;
        }

        public void AddConstant(string constantName, double value)
        {
            this.constants[constantName] = value;
        }

        public void AddFunction(string functionName, Func<double> function)
        {
            this.functions[functionName] = args => function();
        }

        public void AddFunction(string functionName, Func<double, double> function)
        {
            this.functions[functionName] = args => function(ToDouble(args[0]));
        }

        public void AddFunction(string functionName, Func<double, double, double> function)
        {
            this.functions[functionName] = args => function(ToDouble(args[0]), ToDouble(args[1]));
        }

        public void AddFunction(string functionName, Func<double, double, double, double> function)
        {
            this.functions[functionName] = args => function(ToDouble(args[0]), ToDouble(args[1]), ToDouble(args[2]));
        }

        public void AddFunction(string functionName, Func<string, double> function)
        {
            this.functions[functionName] = args => function((string)args[0]);
        }

        public void AddFunction(string functionName, Func<string, double, double> function)
        {
            this.functions[functionName] = args => function((string)args[0], ToDouble(args[1]));
        }

        public void AddFunction(string functionName, Func<string, double, double, double> function)
        {
            this.functions[functionName] = args => function((string)args[0], ToDouble(args[1]), ToDouble(args[2]));
        }

        /// <summary>
        /// 式の計算
        /// </summary>
        public double Calculate(string formulaText)
        {
            return this.Build(formulaText)();
        }

        /// <summary>
        /// 式の解析。構文エラー、未登録の関数は例外
        /// </summary>
        public Func<double> Build(string formulaText)
        {
            // Here the formula is parsed and evaluated by NCalc, so NCalc syntax and NCalc
            // exceptions apply. Jace uses its own parser and throws its own ParseException on bad
            // syntax. The returned delegate takes no variables, whereas Jace's Build returns a
            // function that takes a dictionary of variable values.
            Expression expression = new Expression(formulaText, this.cultureInfo);
            expression.Options = this.options;
            if (expression.HasErrors())
            {
                throw expression.Error;
            }

            IReadOnlyList<string> builtInNames = BuiltInFunctionHelper.GetBuiltInFunctionNames();
            foreach (string name in expression.GetFunctionNames())
            {
                if (!this.IsFunction(name) && !builtInNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    throw new NCalcFunctionNotFoundException(name);
                }
            }

            expression.EvaluateParameter += this.EvaluateParameter;
            expression.EvaluateFunction += this.EvaluateFunction;
            if (this.isDoubleNaNPickOut)
            {
                expression.EvaluateBinary += this.PickOutNaN;
            }

            return () =>
            {
                object result = expression.Evaluate();
                return (result is bool) ? ((bool)result ? 1.0 : 0.0) : ToDouble(result);
            };
        }

        private bool IsFunction(string name)
        {
            return this.functions.ContainsKey(name) || this.functions.ContainsKey(name + StringFunctionSuffix);
        }

        private void EvaluateParameter(string name, ParameterEventArgs args)
        {
            double value;
            if (this.constants.TryGetValue(name, out value))
            {
                args.Result = value;
            }
        }

        private void EvaluateFunction(string name, FunctionEventArgs args)
        {
            if (!this.IsFunction(name))
            {
                return;
            }

            object[] values = new object[args.Parameters.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = args.Parameters.Evaluate(i);
            }

            string key = (values.Length > 0 && values[0] is string) ? name + StringFunctionSuffix : name;
            Func<object[], double> function;
            if (this.functions.TryGetValue(key, out function))
            {
                args.Result = function(values);
            }
        }

        // 四則演算の片方が NaN の場合、もう片方を結果とする
        private void PickOutNaN(BinaryEventArgs args)
        {
            BinaryExpressionType type = args.BinaryExpression.Type;
            if (type != BinaryExpressionType.Plus && type != BinaryExpressionType.Minus
                && type != BinaryExpressionType.Times && type != BinaryExpressionType.Div)
            {
                return;
            }

            object left = args.LeftValue();
            object right = args.RightValue();
            if (IsNaN(left))
            {
                args.Result = right;
            }
            else if (IsNaN(right))
            {
                args.Result = left;
            }
        }

        private static bool IsNaN(object value)
        {
            return (value is double) && double.IsNaN((double)value);
        }

        private static double ToDouble(object value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }
}
