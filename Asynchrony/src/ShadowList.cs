using System;
using System.Collections.Generic;
using System.Linq;

namespace Asynchrony
{
	/// <summary>
	/// Represents the list which can be safety on multi-thread programming and fast reads.
	/// </summary>
	public sealed class ShadowList<T> where T : class
	{
		private readonly List<T> master = new List<T>();
		private volatile T[] shadow = new T[0];
		/// <summary>
		/// Set by CompleteAdding. Add refuses items after that, while Remove and Clear still work.
		/// </summary>
		private bool completed;

		/// <summary>
		/// Gets the object used for synchronization.
		/// </summary>
		public object SyncRoot
		{
			get
			{
				return master;
			}
		}

		/// <summary>
		/// Gets an array.
		/// </summary>
		public T[] GetShadowList()
		{
			return shadow;
		}

		#region Source List Interfaces.

		/// <summary>
		/// Purses the list.
		/// </summary>
		public T[] PurseList()
		{
			lock (master)
			{
				T[] prevShadow = shadow;

				master.Clear();
				shadow = new T[0];

				return prevShadow;
			}
		}

		/// <summary>
		/// Clears the list.
		/// </summary>
		public void Clear()
		{
			lock (master)
			{
				master.Clear();
				shadow = new T[0];
			}
		}

		/// <summary>
		/// Completes adding item to the list.
		/// </summary>
		public void CompleteAdding()
		{
			lock (master)
			{
				this.completed = true;
			}
		}

		/// <summary>
		/// Adds the item.
		/// </summary>
		public bool Add(T item)
		{
			lock (master)
			{
				if (completed)
					return false;

				master.Add(item);
				shadow = master.ToArray();

				return true;
			}
		}

		/// <summary>
		/// Removes the item.
		/// </summary>
		public bool Remove(T item)
		{
			lock (master)
			{
				bool result = master.Remove(item);
				shadow = master.ToArray();

				return result;
			}
		}

		/// <summary>
		/// Creates an array in synchronized style.
		/// </summary>
		public TResult[] ToArrayLocked<TResult>(Func<T, TResult> selector)
		{
			lock (master)
			{
				return master.Select(selector).ToArray();
			}
		}

		#endregion

	}
}
