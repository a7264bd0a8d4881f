/*
 * Turns a text formula in x into a Func<double, double> in two passes. SplitTerm tokenizes the
 * string into a flat list of operators, numbers and already-parsed bracket terms. ParseComponents
 * then recursively splits that list on operators to compose the closures. Bracketed text is parsed
 * by a recursive ParseTerm call during tokenizing, and precedence comes only from the order of
 * RecognizableSymbols.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MathParser
{
	public class MathParser
	{
		/// <summary>
		/// Shared single instances: the tokenizer adds these same objects to the list, so Contains
		/// and LastIndexOf find them by reference. The first symbol matching at a position wins,
		/// and operators earlier in the array split first, so they bind loosest.
		/// </summary>
		private static MathOperator[] RecognizableSymbols = new MathOperator[]
		{
			new XMathOperator(),
			new PlusOperator(),
			new MinusOperator(),
			new MultiplyOperator(),
			new DivideOperator(),
			new PowerOperator(),
			new SinOperator(),
			new CosOperator(),
			new TanOperator(),
			new LogOperator(),
			new Log10Operator(),
			new ExpOperator(),
			new SqrtOperator()
		};

		public static Func<double, double> ParseTerm(string term)
		{
			return ParseComponents(SplitTerm(term));
		}

		private static Func<double, double> ParseComponents(List<MathOperator> Components)
		{
			if (Components.Count == 1)
			{
				ConstantMathOperator constant = Components[0] as ConstantMathOperator;
				if (constant != null)
				{
					return constant.GetFunction();
				}
				throw new ArgumentException("The provided term has an invalid format");
			}

			foreach (MathOperator op in RecognizableSymbols)
			{
				if (op is ConstantMathOperator || !Components.Contains(op))
				{
					continue;
				}

				// Splitting at the last occurrence groups equal operators to the left: "8-2-1"
				// splits into [8,-,2] and [1], giving (8-2)-1 = 5.
				int splitIndex = Components.LastIndexOf(op);
				List<MathOperator> left = Components.Take(splitIndex).ToList();
				List<MathOperator> right = Components.Skip(splitIndex + 1).ToList();

				if (op is MinusOperator && left.Count == 0)
				{
					left.Add(new NumericOperator(0d));
				}

				UnaryMathOperator unary = op as UnaryMathOperator;
				if (unary != null)
				{
					// With "sin x + 1", + splits first, so sin only receives [x] and the result is
					// sin(x) + 1.
					return unary.GetFunction(ParseComponents(right));
				}

				BinaryMathOperator binary = op as BinaryMathOperator;
				if (binary != null)
				{
					return binary.GetFunction(ParseComponents(left), ParseComponents(right));
				}
			}

			throw new ArgumentException("Provided term has an invalid format");
		}

		private static void InsertImplicitMultiply(List<MathOperator> components, bool afterNumber)
		{
			// Only a number just before a symbol or bracket triggers this: "2x" becomes [2, *, x],
			// with * placed before the element just added. Nothing is inserted when that element
			// is binary, as in "2+x".
			if (afterNumber && !(components.Last() is BinaryMathOperator))
			{
				components.Insert(components.Count - 1, RecognizableSymbols.First(o => o.Symbol.Equals("*")));
			}
		}

		private static List<MathOperator> SplitTerm(string term)
		{
			List<MathOperator> components = new List<MathOperator>();
			int position = 0;
			bool afterNumber = false;

			while (position < term.Length)
			{
				MathOperator symbol = RecognizableSymbols.FirstOrDefault(o =>
					o.Symbol.Length > 0
					&& position + o.Symbol.Length <= term.Length
					&& term.Substring(position, o.Symbol.Length).Equals(o.Symbol));

				if (symbol != null)
				{
					components.Add(symbol);
					position += symbol.Symbol.Length;
					InsertImplicitMultiply(components, afterNumber);
					afterNumber = false;
					continue;
				}

				string current = term.Substring(position, 1);

				if (current.Equals(" "))
				{
					position++;
				}
				else if (current.Equals("("))
				{
					int depth = 1;
					int end = position;
					while (depth > 0)
					{
						end++;
						if (end >= term.Length)
						{
							throw new ArgumentException("Provided term has an invalid format : ')' missing");
						}
						string c = term.Substring(end, 1);
						if (c.Equals("("))
						{
							depth++;
						}
						else if (c.Equals(")"))
						{
							depth--;
						}
					}

					// The inner text excludes both brackets; "()" gives an empty term, which
					// ParseComponents rejects.
					components.Add(new ParenthesisTerm(ParseTerm(term.Substring(position + 1, end - position - 1))));
					position = end + 1;
					InsertImplicitMultiply(components, afterNumber);
					afterNumber = false;
				}
				else
				{
					if (current.Equals(")"))
					{
						throw new ArgumentException("Provided term has an invalid format : too many ')'");
					}

					NumberStyles style = NumberStyles.Float;
					CultureInfo culture = CultureInfo.CreateSpecificCulture("fr-CH");
					culture.NumberFormat.NumberDecimalSeparator = ".";

					double value;
					if (!double.TryParse(current, style, culture, out value))
					{
						throw new ArgumentException("The provided term has an invalid format");
					}

					// Greedily grows the number while the prefix still parses. For "12.5+x" the
					// prefixes "12", "12." and "12.5" succeed and "12.5+" fails, so length settles
					// at 4.
					int length = 2;
					while (position + length <= term.Length && double.TryParse(term.Substring(position, length), style, culture, out value))
					{
						length++;
					}
					length--;
					// Re-parses the last successful prefix, because the failed attempt overwrote
					// value.
					double.TryParse(term.Substring(position, length), style, culture, out value);

					components.Add(new NumericOperator(value));
					position += length;
					afterNumber = true;
				}
			}

			return components;
		}
	}
}
