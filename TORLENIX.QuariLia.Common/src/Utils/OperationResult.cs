/*
 * Collects result messages from one or more operations and works out an overall outcome from their
 * severities. Messages are added one at a time or merged from other results. TotalOperationCount
 * is kept alongside them to count operations rather than messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TORLENIX.QuariLia.Common.Utils
{
    public class OperationResult : System.Collections.ObjectModel.Collection<ResultMessage>
    {
        public OperationResult()
        {
            TotalOperationCount = 0;
            ReferenceIds = new HashSet<string>();
        }
        /// <summary>
        /// A null message leaves the result empty.
        /// </summary>
        public OperationResult(ResultMessage msg) : this()
        {
            if(msg != null)
                Add(msg);
        }

        public HashSet<string> ReferenceIds { get; set; }

        public int TotalOperationCount { get; set; }

        public bool IsOverallSuccess => OverAllResult == OperationResultCode.Success;

        /// <summary>
        /// An empty collection does not count as all failed, even though All would return true for
        /// it.
        /// </summary>
        public bool AllFailed
        {
            get
            {
                if (this.Count == 0)
                    return false;
                return this.All(msg => ResultMessage.IsMessageError(msg));
            }
        }

        /// <summary>
        /// Scans in order and returns Failed at the first error; otherwise any warning gives
        /// SuccessWithWarnings. For Info, Warning, Error the result is Failed; for Info, Warning it
        /// is SuccessWithWarnings; an empty collection gives Success.
        /// </summary>
        public OperationResultCode OverAllResult
        {
            get
            {
                OperationResultCode result = OperationResultCode.Success;
                foreach (var rmsg in this)
                {
                    if (rmsg.IsError)
                        return OperationResultCode.Failed;
                    if (rmsg.ResultType == ResultType.Warning)
                        result = OperationResultCode.SuccessWithWarnings;
                }
                return result;
            }
        }

        /// <summary>
        /// Null when there are no messages, rather than ResultMessage.Empty.
        /// </summary>
        public ResultMessage LastResultMessage
        {
            get
            {
                if (this.Count > 0)
                {
                    return this[this.Count - 1];
                }
                return null;
            }
        }

        public ResultMessage AddResultMessage(string msg, int msgCode)
        {
            return AddResultMessage(msg, msgCode, ResultType.Info);
        }
        public ResultMessage AddResultMessage(string msg, int msgCode, ResultType res)
        {
            ResultMessage rmsg = new ResultMessage(msg, msgCode, res);
            Add(rmsg);
            return rmsg;
        }

        public ResultMessage AddResultMessage(string msg, int msgCode, ResultType res, object refObj)
        {
            return AddResultMessage(new ResultMessage(msg, msgCode, res, refObj));
        }

        /// <summary>
        /// True when some message refers to one of the given objects.
        /// </summary>
        public bool ContainsReferences<T>(List<T> references) where T : class
        {
            return this.Any(msg => msg != null && msg.FindReferences<T>(references.Contains).Count > 0);
        }

        public ResultMessage AddResultMessage(ResultMessage msg)
        {
            Add(msg);
            return msg;
        }

        public void Append(OperationResult res)
        {
            if (res == null)
                throw new ArgumentNullException("res");
            foreach (var rmsg in res)
                this.Add(rmsg);
            // Adds the other result's own operation count, which can differ from its number of
            // messages.
            this.TotalOperationCount += res.TotalOperationCount;
        }

        public void Append(IEnumerable<ResultMessage> messages)
        {
            if (messages == null)
                throw new ArgumentNullException("messages");
            foreach (var rmsg in messages)
                this.Add(rmsg);
            // Here each added message counts as one operation.
            this.TotalOperationCount += messages.Count();
        }

    }
}
