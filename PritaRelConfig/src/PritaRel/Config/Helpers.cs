/*
 * Depth-first search through nested enumerables that collects the outermost items of type T
 * satisfying a criterion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PritaRel.Config
{
	public static class Helpers
	{
		public static List<T> FindRoots<T>(IEnumerable x_enumerable, Func<T, bool> x_criteria) where T : IEnumerable
		{
			List<T> roots = new List<T>();
			FindRoots(roots, x_enumerable, x_criteria);
			return roots;
		}

		private static void FindRoots<T>(List<T> x_roots, IEnumerable x_enumerable, Func<T, bool> x_criteria) where T : IEnumerable
		{
			// Matches are not descended into, and items not of type T are skipped along with their
			// contents.
			foreach (T item in x_enumerable.OfType<T>())
			{
				if (x_criteria(item))
				{
					x_roots.Add(item);
				}
				else
				{
					FindRoots(x_roots, item, x_criteria);
				}
			}
		}
	}
}
