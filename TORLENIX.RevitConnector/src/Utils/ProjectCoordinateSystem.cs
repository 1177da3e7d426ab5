/*
 * Builds a Revit Transform that maps internal model coordinates into the shared, site, project or
 * internal frame, optionally turned about the vertical axis by the project position's angle.
 * GetTransform forms a rotation about Z, picks a translation for the chosen frame, and passes both
 * to CreateTransform to assemble the result. It also reads project positions from a project
 * location.
 */
using Autodesk.Revit.DB;
using System;

namespace TORLENIX.RevitConnector.Utils
{
    public class ProjectCoordinateSystem
    {
        public enum Type
        {
            /// <summary>
            /// Shared corrdinate system. Shared in real world.
            /// </summary>
            Shared,

            /// <summary>
            /// Site coordinate system. Origin is survey point.
            /// </summary>
            Site,

            /// <summary>
            /// Project coordinate system. Origin is Project Base point.
            /// </summary>
            Project,

            /// <summary>
            /// Revit internal coordinate system. Revit internal origin.
            /// </summary>
            Internal
        }

        /// <summary>
        /// The rotation is about Z through the internal origin, so the origin stays fixed and
        /// Internal always gets a zero offset. A point p maps to R·p plus the offset. With no
        /// rotation and the project base point at (10, 0, 0), Project gives the offset (-10, 0, 0),
        /// which sends that base point to (0, 0, 0).
        /// </summary>
        public static Transform GetTransform(Document doc, Type type, bool useTrueNorth)
        {
            // 프로젝트 기준이 되는 점
            BasePoint projBasePt = BasePoint.GetProjectBasePoint(doc);

            // 새로운 세계좌표계를 구하기 위한 회전이동각
            double totalRotation = 0.0;
            if (true == useTrueNorth)
            {
                // The angle is read at the project base point. Without true north it stays 0 and
                // the rotation is the identity.
                var location = doc.ActiveProjectLocation.GetProjectPosition(projBasePt.Position);
                totalRotation = location.Angle;
            }

            // 기준이 될 변환행렬 
            Transform baseMatrix = Transform.CreateRotationAtPoint(XYZ.BasisZ, totalRotation, XYZ.Zero);

            // 원하는 좌표계의 변환행렬
            XYZ offset = XYZ.Zero;
            switch (type)
            {
                case ProjectCoordinateSystem.Type.Shared:
                    // The base point's rotated internal position is removed and its shared
                    // position added, so the base point itself lands on its shared coordinates.
                    offset = projBasePt.SharedPosition.Subtract(baseMatrix.OfPoint(projBasePt.Position));
                    break;

                case ProjectCoordinateSystem.Type.Site:
                    offset = baseMatrix.OfPoint(BasePoint.GetSurveyPoint(doc).Position).Negate();
                    break;

                case ProjectCoordinateSystem.Type.Project:
                    offset = baseMatrix.OfPoint(projBasePt.Position).Negate();
                    break;
                case ProjectCoordinateSystem.Type.Internal:
                    offset = baseMatrix.OfPoint(XYZ.Zero);
                    break;
            }

            return CreateTransform(baseMatrix.BasisX, baseMatrix.BasisY, baseMatrix.BasisZ, offset);
        }

        /// <summary>
        /// Returns null for a null location instead of calling into it. The Document overload below
        /// passes the active project location through here.
        /// </summary>
        public static ProjectPosition ProjectPosition(ProjectLocation prjLoc, XYZ point)
        {
            if (prjLoc == null) return null;

            return prjLoc.GetProjectPosition(point);
        }

        public static ProjectPosition ProjectPosition(Document doc, XYZ point)
        {
            if (doc == null) return null;

            return ProjectPosition(doc.ActiveProjectLocation, point);
        }

        /// <summary>
        /// Returns null when any vector is null. The translation sets the origin, and the three
        /// basis vectors are then written over it as given.
        /// </summary>
        private static Transform CreateTransform(XYZ xVec, XYZ yVec, XYZ zVec, XYZ origin)
        {
            if (null == xVec || null == yVec || null == zVec || null == origin)
            {
                return null;
            }

            Transform transform = Transform.CreateTranslation(origin);

            // 기존 변환행렬에 basisX, basisY, basisZ을 대체시키면 
            // basisX, basisY, basisZ는 cartesian system을 완성하지 못한다.
            // 이 현상은 API 에서도 문제인지 Revit에서의 문제인지 아직 파악 못함.
            transform.BasisX = xVec;
            transform.BasisY = yVec;
            transform.BasisZ = zVec;

            return transform;
        }

    }
}
