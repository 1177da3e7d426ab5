/*
 * Adapts a typed function and an optional predicate to the untyped IService interface, casting
 * each object context to the delegate's input type and boxing the result as object.
 */
using System;

namespace BrivoLin.SimpleServices
{
	public class RelayService<TInput, TOutput, TCondInput> : IService
	{
		#region Fields

		private readonly Func<TInput, TOutput> execute;
		private readonly Predicate<TCondInput> canExecute;

		#endregion Fields
		#region Constructor
		public RelayService(Func<TInput, TOutput> execute, Predicate<TCondInput> canExecute = null)
		{
			if (execute == null)
			{
				throw new ArgumentException("execute is null");
			}

			this.execute = execute;
			this.canExecute = canExecute;
		}

		#endregion Constructor
		#region Methods

		/// <summary>
		/// With no predicate every context may execute; otherwise a context that cannot be cast to
		/// TCondInput throws.
		/// </summary>
		public bool CanExecute(object context)
		{
			if (canExecute == null)
			{
				return true;
			}

			return canExecute((TCondInput)context);
		}

		public object Execute(object context)
		{
			return execute((TInput)context);
		}
		#endregion Methods
	}
}
