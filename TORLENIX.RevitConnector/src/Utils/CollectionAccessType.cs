/*
 * Flag values for collection access.
 */
using System;

namespace TORLENIX.RevitConnector.Utils
{
    [Flags]
    public enum CollectionAccessType
    {
        None = 0x00,
        Read = 0x01,
        ModifyExistingContent = 0x02,
        /// <summary>
        /// 0x06 is 0x02 with an unnamed 0x04 bit added.
        /// </summary>
        UpdatedContent = 0x06
    }
}
