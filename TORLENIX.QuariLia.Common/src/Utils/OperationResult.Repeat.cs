/*
 * Collects result messages in the order they were added and derives an overall outcome from them.
 * OperationResult is a collection of ResultMessage that also tracks a total operation count and a
 * set of reference IDs, and merging two results combines both the messages and the counts. Each
 * ResultMessage holds text, a numeric code, a type of Info, Warning or Error, and optional
 * reference objects that FindReferences filters by type and predicate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TORLENIX.QuariLia.Common.Utils
{
    /// <summary>
    /// Operation result containing result messages ordered as in the chronological order
    /// </summary>
    public class OperationResult : Collection<ResultMessage>
    {
        /// <summary>
        /// Starts with no messages, a count of 0 and an empty ID set, so ReferenceIds is non-null
        /// unless a caller assigns null.
        /// </summary>
        public OperationResult()
        {
            TotalOperationCount = 0;
            ReferenceIds = new HashSet<string>();
        }

        /// <summary>
        /// Initializes a new instance of the OperationResult class
        /// </summary>
        public OperationResult(ResultMessage msg) : this()
        {
            // A null message is skipped, which gives an empty result.
            if (msg != null)
            {
                Add(msg);
            }
        }
  
        /// <summary>
        /// reference IDs such as Revit element id as string
        /// </summary>
        public HashSet<string> ReferenceIds { get; set; }

        /// <summary>
        /// Gets or sets the total operation (package) count of the operation. 
        /// This can be used to determine the progress amount (0-100%) in combination with the result message count
        /// Defaults to 0
        /// </summary>
        public int TotalOperationCount { get; set; }

        /// <summary>
        /// Determine if the operation was succeeded in total
        /// </summary>
        public bool IsOverallSuccess
        {
            get
            {
                // True only when there are no warnings and no errors; an empty result counts as
                // success.
                return OverAllResult == OperationResultCode.Success;
            }
        }

        /// <summary>
        /// Check result messages are all failed, e.g. error messages only
        /// </summary>
        public bool AllFailed
        {
            get
            {
                // An empty result is reported as not failed, even though All would return true for
                // an empty sequence.
                if (this.Count == 0)
                    return false;
                // Uses the null-tolerant helper, so a null entry counts as not an error and makes
                // this false.
                return this.All(msg => ResultMessage.IsMessageError(msg));
            }
        }

        /// <summary>
        /// Determine the result type (Success, SuccessWithWarnings, Failed) of the operation.
        /// If there are no warning or error messages, returns Success. If there are warning messages but no error messages, returns SuccessWithWarnings. If there is any error message, returns Failed
        /// </summary>
        public OperationResultCode OverAllResult
        {
            get
            {
                // Example: [Info, Warning] gives SuccessWithWarnings, [Info, Error, Warning]
                // returns Failed at the Error without looking further, and an empty result gives
                // Success.
                var retVal = OperationResultCode.Success;
                foreach (var msg in this)
                {
                    // Reads each message directly, so, unlike AllFailed, a null entry throws here.
                    if (msg.IsError) return OperationResultCode.Failed;
                    if (msg.ResultType == ResultType.Warning) retVal = OperationResultCode.SuccessWithWarnings;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Retrieves the last result message of the OperationResult, i.e. the last one that was added
        /// </summary>
        public ResultMessage LastResultMessage
        {
            get 
            {
                if (this.Count > 0)
                {
                    // Last by position, which is the latest one added because every add goes to
                    // the end; null when the result is empty.
                    return this[this.Count - 1];
                }
                return null;
            }
        }
        
        /// <summary>
        /// Adds a result message to the end of the OperationResult
        /// </summary>
        /// <param name="msg">Message to add</param>
        /// <param name="msgCode">Message code</param>
        public ResultMessage AddResultMessage(string msg, int msgCode)
        {
            // Defaults the message type to Info.
            return AddResultMessage(msg, msgCode, ResultType.Info);
        }

        /// <summary>
        /// Adds a result message to the end of the OperationResult
        /// </summary>
        /// <param name="msg">Message to add</param>
        /// <param name="msgCode">Message code</param>
        /// <param name="res">Result code of the message</param>
        public ResultMessage AddResultMessage(string msg, int msgCode, ResultType res)
        {
            var rm = new ResultMessage(msg, msgCode, res);
            Add(rm);
            return rm;
        }

        /// <summary>
        /// Adds a result message to the end of the OperationResult
        /// </summary>
        /// <param name="msg">Message to add</param>
        /// <returns>Returns the message as given as parameter</returns>
        public ResultMessage AddResultMessage(ResultMessage msg)
        {
            // Adds the given instance as is and returns it, so the caller can keep using the same
            // reference.
            Add(msg);
            return msg;
        }

        /// <summary>
        /// Appends this OperationResult with the messages of the given OperationResult and adds their Operation counts
        /// </summary>
        public void Append(OperationResult res)
        {
            // A null argument throws instead of being treated as empty.
            if (res == null) throw new ArgumentNullException("res");
            foreach (var item in res)
            {
                Add(item);
            }
            // Adds the other result's declared count, not its message count, and its ReferenceIds
            // are not merged.
            this.TotalOperationCount += res.TotalOperationCount;
        }

        /// <summary>
        /// Appends the given messages to the end of the OperationResult
        /// </summary>
        public void Append(IEnumerable<ResultMessage> messages)
        {
            if (messages == null) throw new ArgumentNullException("messages");
            foreach (var item in messages)
            {
                Add(item);
            }
            // Here the count grows by the number of messages: appending 3 messages to a result
            // with count 5 gives 8. The sequence is enumerated twice, once to add and once to
            // count.
            this.TotalOperationCount += messages.Count();
        }
    }

    /// <summary>
    /// A result message of one result message with reference object if such existed
    /// </summary>
    public class ResultMessage
    {
        /// <summary>
        /// Info type with no references; both Reference and References stay null.
        /// </summary>
        public ResultMessage(string msg, int code)
        {
            this.Message = msg;
            this.Code = code;
            this.ResultType = ResultType.Info;
        }

        public ResultMessage(string msg, int code, object refObj)
        {
            this.Message = msg;
            this.Code = code;
            this.ResultType = ResultType.Info;
            this.Reference = refObj;
        }

        public ResultMessage(string msg, int code, ResultType res)
        {
            this.Message = msg;
            this.Code = code;
            this.ResultType = res;
        }

        /// <summary>
        /// Stores refObj both as Reference and as the only item of References, and FindReferences
        /// skips that duplicate.
        /// </summary>
        public ResultMessage(string msg, int code, ResultType res, object refObj)
        {
            this.Message = msg;
            this.Code = code;
            this.ResultType = res;
            this.Reference = refObj;
            this.References = new List<object>();
            this.References.Add(refObj);
        }

        /// <summary>
        /// Copies the items into a new list, so later changes to refObjs do not affect this
        /// message; Reference stays null, and a null list throws from AddRange.
        /// </summary>
        public ResultMessage(string msg, int code, ResultType res, List<object> refObjs)
        {
            this.Message = msg;
            this.Code = code;
            this.ResultType = res;
            this.References = new List<object>();
            this.References.AddRange(refObjs);
        }

        /// <summary>
        /// error code (aka key etc)
        /// </summary>
        public int Code { get; }

        /// <summary>
        /// Is this result message an error one?
        /// </summary>
        public bool IsError
        {
            get
            {
                return this.ResultType == ResultType.Error;
            }
        }

        /// <summary>
        /// Is this result message a warning one?
        /// </summary>
        public bool IsWarning
        {
            get
            {
                return this.ResultType == ResultType.Warning;
            }
        }

        /// <summary>
        /// is this empty?
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return string.IsNullOrEmpty(Message);
            }
        }
       
        /// <summary>
        /// Gets or sets the actual message
        /// </summary>
        public string Message { get; set; }

        public ResultType ResultType { get; set; }

        /// <summary>
        /// Gets or sets reference object that was used to cause this message. E.g. revit element id
        /// </summary>
        public object Reference { get; set; }
        /// <summary>
        /// also used reference objects for this message.
        /// </summary>
        public List<object> References { get; set; }

        /// <summary>
        /// Builds a new instance on every access, so changing one returned value never affects
        /// another.
        /// </summary>
        public static ResultMessage Empty
        {
            get
            {
                return new ResultMessage(string.Empty, 0, ResultType.Info);
            }
        }

        /// <summary>
        /// Returns the matches of type T, checking Reference first and then References; objects of
        /// other types are skipped.
        /// </summary>
        public List<T> FindReferences<T>(Predicate<T> predicate) where T : class
        {
            var retval = new List<T>();
            var mainRef = this.Reference as T;
            if (mainRef != null)
            {
                if (predicate(mainRef))
                {
                    retval.Add(mainRef);
                }
            }
            // References is null for messages built without a list, so only Reference is checked
            // then.
            if (References == null) return retval;
            foreach (var r in this.References)
            {
                var refObj = r as T;
                if (refObj != null)
                {
                    // Reference equality under the class constraint, which skips the object
                    // already checked as Reference. A message built by the four-argument
                    // constructor with x therefore yields [x] once, not twice.
                    if (refObj == mainRef) continue;
                    if (predicate(refObj))
                    {
                        retval.Add(refObj);
                    }
                }
            }
            return retval;
        }

        public override string ToString()
        {
            // Gives e.g. 'Warning: text (42)', where 42 is the Reference's string form; there are
            // no parentheses when Reference is null or prints as empty.
            var retVal = ResultTypeAsString(this.ResultType) + ": " + this.Message;
            if (this.Reference != null)
            {
                var refStr = this.Reference.ToString();
                if (!string.IsNullOrEmpty(refStr))
                {
                    retVal += " (" + refStr + ")";
                }
            }
            return retVal;
        }

        protected string ResultTypeAsString(ResultType rt)
        {
            switch (rt)
            {
                case ResultType.Info:
                    return "Info";
                case ResultType.Warning:
                    return "Warning";
                case ResultType.Error:
                    return "Error";
                default:
                    // Values outside Info, Warning and Error, such as an integer cast to
                    // ResultType, throw here, and ToString passes the exception on.
                    throw new ArgumentOutOfRangeException("Unknown result type");
            }
        }


        public static bool IsMessageError(ResultMessage rmsg)
        {
            // A null message counts as not an error rather than throwing, which AllFailed relies
            // on.
            if (rmsg == null) return false;
            return rmsg.ResultType == ResultType.Error;
        }
    }
}
