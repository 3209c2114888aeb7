/*
 * Lets a caller shape a Filter's behavior with delegates instead of a subclass. Each override runs
 * its delegate when one is set. The receive and error delegates replace the base result, while the
 * flush, stack-change and state-change delegates run first and the base method still passes the
 * call upward.
 */
using System;
using System.Collections.Generic;

namespace Veldelor.RtuTerminal.Comm
{
	public class DelegateFilter : Filter
	{
		/// <summary>
		/// With every delegate null, each override falls back to plain Filter behavior.
		/// </summary>
		private DelegateFilter() : this(null, null, null, null, null) { }

		public DelegateFilter(Func<IEnumerable<byte>, IEnumerable<byte>> receiveFunc, Func<FilterException, bool> handleErrorFunc, Action flushAction, Action<bool, Filter, Filter> stackAlteredAction, Action<Filter, FilterStateChange, int, object> filterStateChangedAction)
		{
			ReceiveFunc = receiveFunc;
			HandleErrorFunc = handleErrorFunc;
			FlushAction = flushAction;
			StackAlteredAction = stackAlteredAction;
			FilterStateChangedAction = filterStateChangedAction;
		}

		public Func<IEnumerable<byte>, IEnumerable<byte>> ReceiveFunc { get; set; }
		public Action FlushAction { get; set; }
		public Action<bool, Filter, Filter> StackAlteredAction { get; set; }
		public Action<Filter, FilterStateChange, int, Object> FilterStateChangedAction { get; set; }
		public Func<FilterException, bool> HandleErrorFunc { get; set; }


		public override bool HandleError(FilterException ex)
		{
			// A true result marks the error handled, so ReceiveError stops passing it upward.
			if (HandleErrorFunc != null)
				return HandleErrorFunc(ex);
			return base.HandleError(ex);
		}

		public override void FlushReceiver()
		{
			if(FlushAction != null)
				FlushAction();
			base.FlushReceiver();
		}

		public override IEnumerable<byte> HandleReceive(IEnumerable<byte> data)
		{
			// A null return from the delegate makes ReceiveData pass nothing up.
			if (ReceiveFunc != null)
				return ReceiveFunc(data);
			return base.HandleReceive(data);
		}

		protected override void StackAltered(bool elementAdded, Filter affectedFilter)
		{
			// The third argument is this filter, so one delegate can tell which filter saw the
			// change.
			if (StackAlteredAction != null)
				StackAlteredAction(elementAdded, affectedFilter, this);
			base.StackAltered(elementAdded, affectedFilter);
		}

		protected override void OnFilterStateChanged(Filter filter, FilterStateChange stateChange, int customCode, Object customInfo)
		{
			if (FilterStateChangedAction != null)
				FilterStateChangedAction(filter, stateChange, customCode, customInfo);
			base.OnFilterStateChanged(filter, stateChange, customCode, customInfo);
		}
	}
}
