using System;
using BrivoLin.Utils.Interfaces;


namespace BrivoLin.Utils
{
  /// <summary>
  /// Min max validation rule.
  /// </summary>
  public class MinMaxValidationRule : IValidationRule<double>
  {
    /// <summary>
    /// Constructor of The MinMaxValidationRule class.
    /// </summary>
    public MinMaxValidationRule(double min, double max = double.MaxValue)
    {
      // min equal to max is allowed and means exactly one accepted value. NaN makes this
      // comparison false, so NaN bounds pass the check.
      if (min > max)
      {
        throw new ArgumentException("Min value must be smaller or equal than max");
      }
      Min = min;
      Max = max;
    }

    /// <summary>
    /// Min value.
    /// </summary>
    public double Min { get; private set; }

    /// <summary>
    /// Max value.
    /// </summary>
    public double Max { get; private set; }

    /// <summary>
    /// Indicates whether a max value has been defined.
    /// </summary>
    public bool MaxDefined { get { return Math.Abs(double.MaxValue - Max) > 0.00001; } }

    /// <summary>
    /// Indicates, whether min and max are equal.
    /// </summary>
    public bool MinMaxEquals { get { return Math.Abs(Max - Min) < 0.00001; } }

    /// <summary>
    /// Validates given argument.
    /// </summary>
    /// <param name="val">Value to be validated.</param>
    /// <param name="error">Error, in case that the value didn't pass the validation.</param>
    /// <returns><c>true</c> if validation pass, <c>false</c> otherwise.</returns>
    public virtual bool Validate(double val, out string error)
    {
      // Clear the error.
      error = string.Empty;
      // Check the value.
      if (!CheckValue(val))
      {
        // Set the error message.
        error = ErrorMessage();
        // The value is not valid.
        return false;
      }

      return true;
    }

    /// <summary>
    /// Sets the error message for the case, that the validation doesn't pass.
    /// </summary>
    /// <returns>Error message for the case, the validation doesn't pass.</returns>
    protected virtual string ErrorMessage()
    {
      // The message lists only the accepted range. Example: min 0, max 10 gives "0 ... 10"; with
      // no max it gives "0 ...".
      if (MinMaxEquals)
      {
        return string.Format("{0}", Min);
      }
      if (MaxDefined)
      {
        return string.Format("{0} ... {1}", Min, Max);
      }
      return string.Format("{0} ...", Min);
    }

    /// <summary>
    /// Checks the value. If check doesn't pass FALSE is returned.
    /// </summary>
    /// <param name="val">Value to be validated.</param>
    /// <returns>FALSE when validation doesn't pass.</returns>
    private bool CheckValue(double val)
    {
      // Check min value.
      if ((Min - val) > 0.00001)
      {
        return false;
      }

      // Check max value.
      if (MaxDefined && ((val - Max) > 0.00001))
      {
        return false;
      }

      // Check, whether value matches defined min and max.
      if (MinMaxEquals && (Math.Abs(val - Min) > 0.00001))
      {
        return false;
      }

      // Everything is fine.
      return true;
    }
  }
}
