namespace BrivoLin.Views.Interfaces
{
    /// <summary>
    /// Control that provides a filter condition, see ContentFilterHelper.
    /// </summary>
    public interface IFilterControl<T>
    {
        T FilterCondition { get; }
        event EventHandler FilterConditionChanged;
    }

    /// <summary>
    /// Receives the data context of an element the pointer enters or leaves.
    /// </summary>
    public interface IEnterLeaveHandler
    {
        void OnEnter(object dataContext);
        void OnLeave(object dataContext);
    }
}
