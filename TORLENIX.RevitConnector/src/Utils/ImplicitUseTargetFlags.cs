using System;

namespace TORLENIX.RevitConnector.Utils
{
    /// <summary>
    /// Specifies what is considered to be used implicitly when marked
    /// with a usage annotation attribute.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default is the same as Itself, which is 1.
        /// </summary>
        Default = Itself,
        /// <summary>
        /// Each basic flag holds one bit, so the values can be combined.
        /// </summary>
        Itself = 1,

        /// <summary>
        /// Members of the entity marked with the attribute are considered used.
        /// </summary>
        Members = 2,

        /// <summary>
        /// Inherited entities are considered used.
        /// </summary>
        WithInheritors = 4,

        /// <summary>
        /// Entity marked with the attribute and all its members considered used.
        /// </summary>
        WithMembers = Itself | Members
    }
}
