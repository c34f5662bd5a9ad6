/*
 * Shuffles any IList in place with a Fisher–Yates swap loop and picks random elements, both
 * drawing on one shared Random instance.
 */
using System;
using System.Collections.Generic;

namespace TellaRel
{
	public static class ListExtensions
	{
		private static readonly Random random = new Random();

		public static void Shuffle<T>(this IList<T> list)
		{  
			int n = list.Count;  
			while (n > 1) 
			{  
				n--;  
				int k = random.Next(n + 1);  
				T value = list[k];  
				list[k] = list[n];  
				list[n] = value;  
			}
		}

		public static T GetRandomElement<T>(this IList<T> list)
		{
			return list[random.Next(0, list.Count)];
		}
	}
}
