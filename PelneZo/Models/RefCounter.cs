namespace PelneZo.Models
{
	public class RefCounter<T> : LockableBase
	{
		// The name is useful for debugging, identifies the instance
		public RefCounter(RefCounterReleasedDelegate released, T target, string name, bool debugEnabled) : base(name, debugEnabled)
		{
			_released = released;
			_target = target;
		}


		// This is a override of LockableBase method that is called when the reference count goes to zero
		protected override void Released_()
		{
			// Release calls this while it holds the instance lock, once the count reaches zero.
			_released();
		}


		// The wrapped object
		public T Target => _target;

		// Auto conversion of a RefCounter<T>, for convenience
		public static implicit operator T(RefCounter<T> rhs)
		{
			// A null RefCounter throws here instead of yielding default T.
			return rhs._target;
		}


		// Variables

		public RefCounterReleasedDelegate _released;

		private T _target;
	}
}
