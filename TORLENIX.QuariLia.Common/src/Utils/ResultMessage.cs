/*
 * Describes one outcome as text, a numeric code and a severity, optionally linked to the objects
 * it concerns through a single Reference, a References list, or both. The constructor used decides
 * which of those two is filled. FindReferences searches both of them together, while ToString
 * shows only Reference.
 */
using System;
using System.Collections.Generic;

namespace TORLENIX.QuariLia.Common.Utils
{
    public class ResultMessage
    {
        public ResultMessage(String msg, int code)
        {
            Message = msg;
            Code = code;
            ResultType = ResultType.Info;
        }

        public ResultMessage(String msg, int code, Object refObj)
        {
            Message = msg;
            Code = code;
            ResultType = ResultType.Info;
            Reference = refObj;
        }

        public ResultMessage(String msg, int code, ResultType res)
        {
            Message = msg;
            Code = code;
            ResultType = res;
        }

        /// <summary>
        /// Puts the same object in both Reference and References, which is why FindReferences skips
        /// a list entry that is the same instance as Reference.
        /// </summary>
        public ResultMessage(String msg, int code, ResultType res, Object refObj)
        {
            Message = msg;
            Code = code;
            ResultType = res;
            Reference = refObj;
            References = new List<object> { refObj };
        }

        /// <summary>
        /// Copies the entries into a new list and leaves Reference null; a null refObjs makes
        /// AddRange throw ArgumentNullException.
        /// </summary>
        public ResultMessage(String msg, int code, ResultType res, List<Object> refObjs)
        {
            Message = msg;
            Code = code;
            ResultType = res;
            References = new List<object>();
            References.AddRange(refObjs);
        }

        public int Code { get; }

        public bool IsError => ResultType == ResultType.Error;
        public bool IsWarning => ResultType == ResultType.Warning;
        public bool IsEmpty => string.IsNullOrEmpty(Message);
        

        public string Message { get; set; }
        public ResultType ResultType { get; set; }

        public object Reference { get; set; }

        public List<object> References { get; set; }

        /// <summary>
        /// Returns a new instance on every access, so changing one Empty does not affect the next.
        /// </summary>
        public static ResultMessage Empty => new ResultMessage(String.Empty, 0, ResultType.Info);

        /// <summary>
        /// Checks Reference first, then References, and skips a list entry that is the same
        /// instance as Reference. For an object A given to the four-argument constructor that
        /// matches the predicate, A appears once in the result, not twice.
        /// </summary>
        public List<T> FindReferences<T>(Predicate<T> predicate) where T : class
        {
            var result = new List<T>();
            T reference = Reference as T;
            if (reference != null && predicate(reference))
            {
                result.Add(reference);
            }

            if (References == null)
            {
                return result;
            }

            foreach (var obj in References)
            {
                if (obj is T reference2 && !ReferenceEquals(reference, reference2) && predicate(reference2))
                {
                    result.Add(reference2);
                }
            }

            return result;
        }

        /// <summary>
        /// For a warning with message "Disk low" and Reference "C", the text is "Warning: Disk low
        /// (C)"; a reference whose string is null or empty adds nothing.
        /// </summary>
        public override String ToString()
        {
            String msg = ResultTypeAsString(ResultType) + ": " + Message;
            if (Reference != null)
            {
                String refString = Reference.ToString();
                if (!String.IsNullOrEmpty(refString))
                    msg += " (" + refString + ")";
            }
            return msg;
        }
        /// <summary>
        /// Throws for any ResultType value other than the three listed, so ToString throws for such
        /// a value too.
        /// </summary>
        protected String ResultTypeAsString(ResultType rt)
        {
            switch (rt)
            {
                case ResultType.Info: return "Info";
                case ResultType.Warning: return "Warning";
                case ResultType.Error: return "Error";
                default:
                    throw new ArgumentOutOfRangeException("Unknown result type");
            }
        }
        /// <summary>
        /// Returns false for null instead of throwing.
        /// </summary>
        public static bool IsMessageError(ResultMessage rmsg)
        {
            return rmsg != null && rmsg.ResultType == ResultType.Error;
        }
    }
}
