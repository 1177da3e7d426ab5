/*
 * Helpers on a Revit Document for three jobs: picking a non-template 3D view, checking whether a
 * worksharing user may edit an element, and placing family instances at a point or along a curve.
 * The edit check gives permission right away for non-workshared documents and otherwise asks
 * WorksharingUtils for the checkout status. Both placement overloads check their arguments and
 * activate the symbol if needed. They then choose project or family creation depending on the
 * document kind.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using System;
using System.Linq;

namespace TORLENIX.RevitConnector.Extensions;

public static class DocumentExtensions
{
    /// <summary>
    /// Returns the first 3D view that is not a template. If a name is given, the view's name must
    /// match exactly. The result is null when no view qualifies, and the collector is disposed when
    /// the method returns.
    /// </summary>
    public static View3D Get3DView(this Document document, string name = null)
    {
        using FilteredElementCollector collector = new FilteredElementCollector(document);
        return collector.OfClass(typeof(View3D))
            .Cast<View3D>()
            .FirstOrDefault(view => !view.IsTemplate && (name == null || view.Name == name));
    }

    public static bool PermissionToEditElement(this Document doc, ElementId elemId)
    {
        return doc.PermissionToEditElement(elemId, out _);
    }

    /// <summary>
    /// Non-workshared documents can always be edited, and owner stays empty. In a workshared
    /// document, GetCheckoutStatus fills owner, and only an element owned by another user is
    /// refused.
    /// </summary>
    public static bool PermissionToEditElement(this Document doc, ElementId elemId, out string owner)
    {
        if (doc == null)
        {
            throw new ArgumentNullException(nameof(doc));
        }

        if (elemId == null)
        {
            throw new ArgumentNullException(nameof(elemId));
        }

        var permissionToEditElement = false;
        owner = string.Empty;

        if (!doc.IsWorkshared)
        {
            permissionToEditElement = true;
        }
        else
        {
            var status = WorksharingUtils.GetCheckoutStatus(doc, elemId, out owner);

            // the element may be edited when it is checked out by us or by nobody
            if (status == CheckoutStatus.NotOwned ||
                status == CheckoutStatus.OwnedByCurrentUser)
            {
                permissionToEditElement = true;
            }
        }

        return permissionToEditElement;
    }

    /// <summary>
    ///     Place a new family instance
    /// </summary>
    public static FamilyInstance NewFamilyInstance(this Document doc, XYZ location, FamilySymbol symbol, Level level,
        StructuralType structuralType)
    {
        if (doc == null)
        {
            throw new ArgumentNullException(nameof(doc));
        }

        if (location == null)
        {
            throw new ArgumentNullException(nameof(location));
        }

        if (symbol == null)
        {
            throw new ArgumentNullException(nameof(symbol));
        }

        if (level == null)
        {
            throw new ArgumentNullException(nameof(level));
        }

        if (!symbol.IsActive)
        {
            symbol.Activate();
        }

        // A family document must place instances through FamilyCreate, while a project document
        // uses Create.
        return doc.IsFamilyDocument
            ? doc.FamilyCreate.NewFamilyInstance(location, symbol, level, structuralType)
            : doc.Create.NewFamilyInstance(location, symbol, level, structuralType);
    }

    /// <summary>
    ///     Place a new Family Instance along a curve
    /// </summary>
    public static FamilyInstance NewFamilyInstance(this Document doc, Curve curve, FamilySymbol symbol, Level level,
        StructuralType structuralType)
    {
        if (doc == null)
        {
            throw new ArgumentNullException(nameof(doc));
        }

        if (curve == null)
        {
            throw new ArgumentNullException(nameof(curve));
        }

        if (symbol == null)
        {
            throw new ArgumentNullException(nameof(symbol));
        }

        if (level == null)
        {
            throw new ArgumentNullException(nameof(level));
        }

        if (!symbol.IsActive)
        {
            symbol.Activate();
        }

        return doc.IsFamilyDocument
            ? throw new ArgumentException("This Overload Does not support for Family Document", nameof(doc))
            : doc.Create.NewFamilyInstance(curve, symbol, level, structuralType);
    }
}
