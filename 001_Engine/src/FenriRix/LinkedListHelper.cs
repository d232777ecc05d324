/*
 * Returns the value at a position in a linked list by walking from the head.
 */
using System.Collections.Generic;

namespace FenriRix
{
	public class LinkedListHelper
	{
		public static object get(int index, LinkedList<object> lst){
			LinkedListNode<object> current = lst.First;
			// An index past the end stops at the last node. An empty list has no First, so the
			// method returns null.
			for (int i = 0; i < index && i < lst.Count - 1; i++) {
				current = current.Next;
			}
			return current == null ? null : current.Value;
		}
	}
}
