/*
 * Operator objects that the parser composes into Func<double, double> closures of the single
 * variable x. Constant operators return a function directly, unary ones wrap the function of their
 * operand, and binary ones combine two. A parsed term therefore becomes a tree of nested lambdas
 * that is walked on each call. Symbol is the text the tokenizer matches. An empty symbol marks
 * operators created from numbers or bracketed text rather than matched in the input.
 */
using System;

namespace MathParser
{
	internal abstract class MathOperator
	{
		protected string _Symbol;

		public string Symbol
		{
			get { return _Symbol; }
		}
	}

	internal abstract class ConstantMathOperator : MathOperator
	{
		/// <summary>
		/// A leaf: its value depends only on x or on state captured at construction.
		/// </summary>
		public abstract Func<double, double> GetFunction();
	}

	internal abstract class BinaryMathOperator : MathOperator
	{
		/// <summary>
		/// Both arguments are already-built functions of x; the returned closure calls each once
		/// per evaluation with the same x.
		/// </summary>
		public abstract Func<double, double> GetFunction(Func<double, double> LeftArgument, Func<double, double> RightArgument);
	}

	internal abstract class UnaryMathOperator : MathOperator
	{
		public abstract Func<double, double> GetFunction(Func<double, double> RightArgument);
	}

	internal sealed class XMathOperator : ConstantMathOperator
	{
		public XMathOperator()
		{
			_Symbol = "x";
		}

		public override Func<double, double> GetFunction()
		{
			// The variable itself: evaluating at 3 gives 3.
			return x => x;
		}
	}

	internal sealed class NumericOperator : ConstantMathOperator
	{
		private double value;

		public NumericOperator(double n)
		{
			_Symbol = "";
			value = n;
		}

		public override Func<double, double> GetFunction()
		{
			// Ignores x and returns the captured number.
			return x => value;
		}
	}

	internal sealed class ParenthesisTerm : ConstantMathOperator
	{
		/// <summary>
		/// Function already parsed from bracketed text; as a leaf it keeps its contents out of
		/// operator splitting.
		/// </summary>
		private Func<double, double> func;

		public ParenthesisTerm(Func<double, double> func)
		{
			_Symbol = "";
			this.func = func;
		}

		public override Func<double, double> GetFunction()
		{
			return func;
		}
	}

	internal sealed class SinOperator : UnaryMathOperator
	{
		public SinOperator()
		{
			_Symbol = "sin";
		}

		public override Func<double, double> GetFunction(Func<double, double> RightArgument)
		{
			return x => Math.Sin(RightArgument(x));
		}
	}

	internal sealed class CosOperator : UnaryMathOperator
	{
		public CosOperator()
		{
			_Symbol = "cos";
		}

		public override Func<double, double> GetFunction(Func<double, double> RightArgument)
		{
			return x => Math.Cos(RightArgument(x));
		}
	}

	internal sealed class TanOperator : UnaryMathOperator
	{
		public TanOperator()
		{
			_Symbol = "tan";
		}

		public override Func<double, double> GetFunction(Func<double, double> RightArgument)
		{
			return x => Math.Tan(RightArgument(x));
		}
	}

	internal sealed class LogOperator : UnaryMathOperator
	{
		public LogOperator()
		{
			_Symbol = "ln";
		}

		public override Func<double, double> GetFunction(Func<double, double> RightArgument)
		{
			// Natural logarithm under the symbol "ln"; as with Math.Log, 0 gives negative infinity
			// and negatives give NaN.
			return x => Math.Log(RightArgument(x));
		}
	}

	internal sealed class Log10Operator : UnaryMathOperator
	{
		public Log10Operator()
		{
			_Symbol = "log";
		}

		public override Func<double, double> GetFunction(Func<double, double> RightArgument)
		{
			// Base-10 logarithm under "log".
			return x => Math.Log10(RightArgument(x));
		}
	}

	internal sealed class ExpOperator : UnaryMathOperator
	{
		public ExpOperator()
		{
			_Symbol = "exp";
		}

		public override Func<double, double> GetFunction(Func<double, double> RightArgument)
		{
			return x => Math.Exp(RightArgument(x));
		}
	}

	internal sealed class SqrtOperator : UnaryMathOperator
	{
		public SqrtOperator()
		{
			_Symbol = "sqrt";
		}

		public override Func<double, double> GetFunction(Func<double, double> RightArgument)
		{
			// Negative inputs give NaN rather than throwing.
			return x => Math.Sqrt(RightArgument(x));
		}
	}

	internal sealed class PlusOperator : BinaryMathOperator
	{
		public PlusOperator()
		{
			_Symbol = "+";
		}

		public override Func<double, double> GetFunction(Func<double, double> LeftArgument, Func<double, double> RightArgument)
		{
			return x => LeftArgument(x) + RightArgument(x);
		}
	}

	internal sealed class MinusOperator : BinaryMathOperator
	{
		public MinusOperator()
		{
			_Symbol = "-";
		}

		public override Func<double, double> GetFunction(Func<double, double> LeftArgument, Func<double, double> RightArgument)
		{
			return x => LeftArgument(x) - RightArgument(x);
		}
	}

	internal sealed class MultiplyOperator : BinaryMathOperator
	{
		public MultiplyOperator()
		{
			_Symbol = "*";
		}

		public override Func<double, double> GetFunction(Func<double, double> LeftArgument, Func<double, double> RightArgument)
		{
			return x => LeftArgument(x) * RightArgument(x);
		}
	}

	internal sealed class DivideOperator : BinaryMathOperator
	{
		public DivideOperator()
		{
			_Symbol = "/";
		}

		public override Func<double, double> GetFunction(Func<double, double> LeftArgument, Func<double, double> RightArgument)
		{
			// Double division: a zero divisor yields infinity or NaN instead of an exception.
			return x => LeftArgument(x) / RightArgument(x);
		}
	}

	internal sealed class PowerOperator : BinaryMathOperator
	{
		public PowerOperator()
		{
			_Symbol = "^";
		}

		public override Func<double, double> GetFunction(Func<double, double> LeftArgument, Func<double, double> RightArgument)
		{
			// Left is the base and right the exponent, so 2^3 evaluates to 8.
			return x => Math.Pow(LeftArgument(x), RightArgument(x));
		}
	}
}
