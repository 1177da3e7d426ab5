/*
 * Wraps common Revit document tasks: finding a 3D view, checking whether the current user may edit
 * an element under worksharing, and placing family instances. Both placement overloads activate
 * the symbol first. They differ on family documents: the point overload routes to the family or
 * the project creation API, while the curve overload accepts only project documents.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace TORLENIX.RevitConnector.Extensions
{
    /// <summary>
    /// Extension methods for Documents
    /// </summary>
    public static class DocumentExtensions
    {
        #region Methods


        /// <summary>
        /// Get a view3D for the document
        /// </summary>
        /// <param name="document"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static View3D Get3DView(this Document document, string name = null)
        {
            // The collector is disposed when the block ends and templates are skipped. A null name
            // takes the first non-template 3D view in collector order; otherwise the name must
            // match exactly. Returns null when nothing matches.
            using (var fec = new FilteredElementCollector(document))
            {
                View3D view3D = fec
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(view => !view.IsTemplate && (name == null || view.Name == name));

                return view3D;
            }
        }

        /// <summary>
        /// Check if user has access to edit the supplied revit element.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="elemId"></param>
        /// <returns></returns>
        public static bool PermissionToEditElement(this Document doc, ElementId elemId)
        {
            // Discards the owner name for callers that only need the yes/no answer.
            return PermissionToEditElement(doc, elemId, out _);
        }

        /// <summary>
        /// Check if user has access to edit the supplied revit element.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="elemId"></param>
        /// <param name="owner"></param>
        /// <returns></returns>
        public static bool PermissionToEditElement(this Document doc, ElementId elemId, out string owner)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (elemId == null) throw new ArgumentNullException(nameof(elemId));
            bool isEditable = false;
            owner = string.Empty;

            // A non-workshared document has no checkouts, so every element is editable and owner
            // stays empty.
            if (!doc.IsWorkshared)
            {
                isEditable = true;
            }
            else
            {
                // Revit fills owner here, and only a status other than owned-by-current-user or
                // not-owned yields false.
                CheckoutStatus status = WorksharingUtils.GetCheckoutStatus(doc, elemId, out owner);

                if (status == CheckoutStatus.OwnedByCurrentUser || status == CheckoutStatus.NotOwned)
                {
                    isEditable = true;
                }
            }

            return isEditable;
        }

        public static FamilyInstance NewFamilyInstance(this Document doc, XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (location == null) throw new ArgumentNullException(nameof(location));
            if (symbol == null) throw new ArgumentNullException(nameof(symbol));
            if (level == null) throw new ArgumentNullException(nameof(level));

            // A family symbol must be active before instances of it can be placed.
            if (!symbol.IsActive)
            {
                symbol.Activate();
            }

            // Family documents expose placement through FamilyCreate, project documents through
            // Create.
            if (doc.IsFamilyDocument)
            {
                return doc.FamilyCreate.NewFamilyInstance(location, symbol, level, structuralType);
            }

            return doc.Create.NewFamilyInstance(location, symbol, level, structuralType);
        }

        public static FamilyInstance NewFamilyInstance(this Document doc, Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            if (symbol == null) throw new ArgumentNullException(nameof(symbol));
            if (level == null) throw new ArgumentNullException(nameof(level));

            if (!symbol.IsActive)
            {
                symbol.Activate();
            }

            // Curve-based placement here uses only the project Create API, so family documents are
            // rejected before any instance is made.
            if (doc.IsFamilyDocument)
            {
                throw new ArgumentException("This Overload Does not support for Family Document", nameof(doc));
            }
            return doc.Create.NewFamilyInstance(curve, symbol, level, structuralType);
        }

        #endregion Methods
    }
}
