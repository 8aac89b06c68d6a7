/*
 * Generic queue and stack over a LinkedList: the queue appends at the tail, the stack pushes at
 * the head, and both take and peek from the head, so adding and taking are constant time.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall
{
	public class ElementQueue<T> 
	{
		LinkedList<T> list = new LinkedList<T>();

		public void Enqueue( T t )
		{
			list.AddLast( t );
		}

		public T Dequeue()
		{
			// On an empty queue First is null, so Dequeue and Peek throw, whereas the stack
			// returns default(T).
			T temp = list.First.Value;
			list.RemoveFirst();
			return temp;
		}
		public T Peek()
		{
			return list.First.Value;
		}
		public bool Remove(T t)
		{
			return list.Remove(t);
		}
		public void Clear()
		{
			list.Clear();
		}

		public int Count
		{
			get { return list.Count; }
		}
	}
	
	public class ElementStack<T> : IEnumerable
	{
		LinkedList<T> list = new LinkedList<T>();
		
		public void Push(T t)
		{
			list.AddFirst( t );
		}
		
		public T Pop()
		{
			if(Count == 0)
				return default(T);
			
			T temp = list.First.Value;
			list.RemoveFirst();
			return temp;
		}
		public T Peek()
		{
			if(Count == 0)
				return default(T);

			return list.First.Value;
		}
		public bool Remove(T t)
		{
			return list.Remove(t);
		}
		public void Clear()
		{
			list.Clear();
		}
		
		public int Count
		{
			get { return list.Count; }
		}
		
		public IEnumerator GetEnumerator()
		{
			return ((IEnumerable)list).GetEnumerator();
		}
	}
}
