/*
 * Builds a Revit Transform that carries model coordinates into a chosen reference frame,
 * optionally rotated about Z by the angle the active project location reports at the project base
 * point. GetTransform makes that rotation about the origin and then picks a translation for the
 * frame type. CreateTransform joins the rotation's basis vectors with that translation, so points
 * are rotated first and shifted second.
 */
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Utils
{
    public class ProjectCoordinateSystem
    {
        /// <summary>
        /// Chooses which reference point GetTransform measures points from.
        /// </summary>
        public enum Type
        {
            Shared,
            Site,
            Project,
            Internal
        }

        public static Transform GetTransform(Document doc, Type type, bool useTrueNorth)
        {
            BasePoint projectBasePoint = BasePoint.GetProjectBasePoint(doc);

            // With useTrueNorth false the angle is 0, the rotation is the identity, and only the
            // translation has an effect.
            double angle = useTrueNorth
                ? doc.ActiveProjectLocation
                    .GetProjectPosition(projectBasePoint.Position)
                    .Angle
                : 0;

            Transform transform = Transform.CreateRotationAtPoint(
                XYZ.BasisZ,
                angle,
                XYZ.Zero
            );

            XYZ translation = XYZ.Zero;

            switch (type)
            {
                case Type.Shared:
                    // Sends the project base point to its shared position. For example, with no
                    // rotation, a base point at (10,0,0) and a shared position of (110,0,0) give a
                    // shift of (100,0,0).
                    translation = projectBasePoint.SharedPosition
                        .Subtract(transform.OfPoint(projectBasePoint.Position));
                    break;
                case Type.Site:
                    // Negating the rotated survey point makes the survey point land on the origin.
                    translation = transform
                        .OfPoint(BasePoint.GetSurveyPoint(doc).Position)
                        .Negate();
                    break;
                case Type.Project:
                    translation = transform
                        .OfPoint(projectBasePoint.Position)
                        .Negate();
                    break;
                case Type.Internal:
                    // Rotating the origin gives the origin, so this frame is a pure rotation.
                    translation = transform.OfPoint(XYZ.Zero);
                    break;
            }

            return CreateTransform(
                transform.BasisX,
                transform.BasisY,
                transform.BasisZ,
                translation
            );
        }

        public static ProjectPosition ProjectPosition(
            ProjectLocation prjLoc, XYZ point)
        {
            // A null location gives a null result instead of an exception.
            return prjLoc?.GetProjectPosition(point);
        }

        public static ProjectPosition ProjectPosition(Document doc, XYZ point)
        {
            return doc == null
                ? null
                : ProjectPosition(doc.ActiveProjectLocation, point);
        }

        private static Transform CreateTransform(
            XYZ xVec, XYZ yVec, XYZ zVec, XYZ origin)
        {
            // Any null input gives a null transform.
            if (xVec == null || yVec == null || zVec == null || origin == null)
                return null;

            Transform tr = Transform.CreateTranslation(origin);
            tr.BasisX = xVec;
            tr.BasisY = yVec;
            tr.BasisZ = zVec;
            return tr;
        }
    }
}
