/*
 * Wraps one value of any type as EventArgs so an event can carry it, with implicit conversions
 * from the raw value and back.
 */
using System;

namespace Veldelor.Technology
{
	// https://stackoverflow.com/questions/951971/how-can-i-pass-an-argument-into-a-c-sharp-event-handler?answertab=votes#tab-top
	public class ValueEventArgs<ValueT> : EventArgs
	{
		ValueT mValue;
		public ValueEventArgs(ValueT value)
		{
			Value = value;
		}
		public ValueT Value
		{
			get { return mValue; }
			private set { mValue = value; }
		}
		public static implicit operator ValueEventArgs<ValueT>(ValueT value)
		{
			return new ValueEventArgs<ValueT>(value);
		}
		public static implicit operator ValueT(ValueEventArgs<ValueT> arg)
		{
			// A null argument throws NullReferenceException here, since mValue is read directly.
			return arg.mValue;
		}
	}
}
