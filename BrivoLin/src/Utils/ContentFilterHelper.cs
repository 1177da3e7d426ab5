using BrivoLin.ViewModels.Interfaces;
using BrivoLin.Views.Interfaces;
using System;
using System.Windows;

namespace BrivoLin.Utils
{
  /// <summary>
  /// Helper class which allows to attach a string filter control to a view.
  /// </summary>
  public class ContentFilterHelper
  {
    /// <summary>
    /// Attached property which holds a reference to string filter control.
    /// </summary>
    public static readonly DependencyProperty StringFilterControlProperty =
      DependencyProperty.RegisterAttached("StringFilterControl", typeof(IFilterControl<string>),
                                          typeof(ContentFilterHelper),
                                          new PropertyMetadata(null, OnStringFilterSet));

    /// <summary>
    /// Attached property which holds the helper currently bound to the element.
    /// </summary>
    private static readonly DependencyProperty StringFilterHelperProperty =
      DependencyProperty.RegisterAttached("StringFilterHelper", typeof(ContentFilterHelper),
                                          typeof(ContentFilterHelper), new PropertyMetadata(null));

    /// <summary>
    /// Each helper instance binds one filter control to one target element. The event subscriptions
    /// on both objects keep that instance alive.
    /// </summary>
    private IFilterControl<string> source;
    private FrameworkElement target;

    /// <summary>
    /// Gets the value of StringFilterControlProperty property.
    /// </summary>
    /// <param name="obj">Object which the value should be get from.</param>
    /// <returns>Value of the property.</returns>
    public static IFilterControl<string> GetStringFilterControl(DependencyObject obj)
    {
      return (IFilterControl<string>)obj.GetValue(StringFilterControlProperty);
    }

    /// <summary>
    /// Sets the value of StringFilterControlProperty to some view.
    /// </summary>
    /// <param name="obj">Object which the value should be set to.</param>
    /// <param name="value">Value of the StringFilterControlProperty.</param>
    public static void SetStringFilterControl(DependencyObject obj, IFilterControl<string> value)
    {
      obj.SetValue(StringFilterControlProperty, value);
    }

    /// <summary>
    /// Binds given stringFilter to view's filter condition.
    /// </summary>
    /// <param name="filterSource">Source of the string filter. This can be e.g. ComboBox.</param>
    /// <param name="filterTarget">Target of the string filter. This is view, where the filter should be applied.</param>
    /// <returns>ContentFilter handler instance.</returns>
    private static ContentFilterHelper Create(IFilterControl<string> filterSource, FrameworkElement filterTarget)
    {
      // The instance is stored on the target element by the caller, so its two event handlers
      // registered below can be unsubscribed when the control is replaced.
      ContentFilterHelper handler = new ContentFilterHelper();
      handler.target = filterTarget;
      handler.source = filterSource;

      // Register for condition changed event.
      filterSource.FilterConditionChanged += handler.OnFilterConditionChanged;
      // Register for data context changed. We need to update target VM.
      handler.target.DataContextChanged += handler.TargetDataContextChanged;

      return handler;
    }

    /// <summary>
    /// Attaches given string filter control to the FrameworkElement.
    /// When the FilterControl becomes attached to some FrameworkElement,
    /// we need to create the connection between them.
    /// </summary>
    /// <param name="d">Element the property is attached to.</param>
    /// <param name="e">Change arguments.</param>
    private static void OnStringFilterSet(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // Make sure, that the dependency object is FrameworkElement - we
      // attach the property only to framework elements.
      FrameworkElement filterTarget = d as FrameworkElement;
      // Only FrameworkElement exposes DataContext and DataContextChanged, which this helper
      // depends on, so other objects throw.
      if (filterTarget == null)
      {
        throw new InvalidOperationException("StringFilterControl attached property must be used with FrameworkElement.");
      }

      // Make sure, that the FilterControl is string filter control.
      IFilterControl<string> filterSource = e.NewValue as IFilterControl<string>;
      // Setting the property back to null also reaches this check and throws, so the attachment
      // cannot be cleared this way.
      if (filterSource == null)
      {
        throw new InvalidOperationException("Given filter control doesn't implement IFilterControl<string>.");
      }

      // Every change of the value creates another helper. A previously attached control is
      // unsubscribed first.
      ContentFilterHelper previous = filterTarget.GetValue(StringFilterHelperProperty) as ContentFilterHelper;
      if (previous != null)
      {
        previous.source.FilterConditionChanged -= previous.OnFilterConditionChanged;
        previous.target.DataContextChanged -= previous.TargetDataContextChanged;
      }
      filterTarget.SetValue(StringFilterHelperProperty, Create(filterSource, filterTarget));
    }

    /// <summary>
    /// Handler for datacontext notification. If the data context is changed,
    /// we need to update the filter condition of the source!
    /// </summary>
    /// <param name="sender">Sender of the event.</param>
    /// <param name="e">Change arguments.</param>    
    private void TargetDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // When the data context changes, the current condition is pushed to the new view model, so
      // the new view model starts filtered even if the control does not fire.
      if (target.DataContext != null)
      {
        // Modify the condition of the string filter.
        HandleConditionChanged(source);
      }
    }

    private void OnFilterConditionChanged(object s, EventArgs e)
    {
      HandleConditionChanged(s);
    }

    private void HandleConditionChanged(object sender)
    {
      // If the data context is not an IFilterableVM<string>, the condition is silently ignored.
      IFilterableVM<string> target = this.target.DataContext as IFilterableVM<string>;
      IFilterControl<string> source = sender as IFilterControl<string>;

      if (target == null || source == null)
      {
        return;
      }

      target.FilterCondition = source.FilterCondition;
    }

  }
}
