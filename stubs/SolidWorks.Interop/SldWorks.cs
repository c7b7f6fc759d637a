// Stand-in for the SolidWorks COM interop assembly (SolidWorks.Interop.sldworks), which NuGet doesn't
// serve here. It declares only the interfaces and members that 004's SolidWorks client calls, written
// from those callers. No class implements them: nothing here starts or finds SolidWorks, so the client
// never gets an application object and reports that no SolidWorks session is running.
// Each COM interface pair is declared once: the coclass-style name (Body2) extends the I-name (IBody2).
namespace SolidWorks.Interop.sldworks
{
	public interface ISldWorks
	{
		bool Visible { get; set; }
		object ActiveDoc { get; }
		object GetOpenDocumentByName(string documentName);
		object NewPart();
		ModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings);
		object GetModeler();
		int SendMsgToUser2(string message, int icon, int buttons);
	}

	public interface SldWorks : ISldWorks { }

	public interface IModelDoc2
	{
		ModelDocExtension Extension { get; }
		FeatureManager FeatureManager { get; }
		SketchManager SketchManager { get; }
		string GetTitle();
		string GetPathName();
		void ClearSelection2(bool all);
		void EditSketch();
		void EditSketchOrSingleSketchFeature();
	}

	public interface ModelDoc2 : IModelDoc2 { }

	public interface IModelDocExtension
	{
		object GetMaterialPropertyValues(int configurationOption, object configurationNames);
		bool DeleteSelection2(int options);
		object GetPersistReference3(object dispatch);
		int IsSamePersistentID(object persistId1, object persistId2);
	}

	public interface ModelDocExtension : IModelDocExtension { }

	public interface IPartDoc
	{
		object CreateNewBody();
		object CreateFeatureFromBody3(Body2 body, bool makeRefSurface, int options);
		object GetBodies2(int bodyType, bool visibleOnly);
	}

	public interface PartDoc : IPartDoc { }

	public interface IAssemblyDoc
	{
		object GetComponents(bool topLevelOnly);
	}

	public interface AssemblyDoc : IAssemblyDoc { }

	public interface IBody2
	{
		string Name { get; set; }
		object MaterialPropertyValues2 { get; set; }
		object Copy();
		bool ApplyTransform(MathTransform transform);
		object GetFaces();
		int GetFaceCount();
		object GetBodyBox();
		object GetSheetBody(int index);
		bool CreateTrimmedSurface();
		object CreateBsplineSurface(object properties, object uKnots, object vKnots, object controlPointCoordinates);
		object AddProfileBspline(object properties, object knots, object controlPointCoordinates);
	}

	public interface Body2 : IBody2 { }

	public interface IEntity
	{
		bool Select4(bool append, SelectData data);
	}

	public interface Entity : IEntity { }

	public interface ISelectData { }

	public interface SelectData : ISelectData { }

	public interface IFace2 : IEntity
	{
		object GetSurface();
		object GetBody();
		object GetBox();
		object GetUVBounds();
		object GetEdges();
		int GetEdgeCount();
		object GetFirstLoop();
		bool FaceInSurfaceSense();
		object GetClosestPointOn(double x, double y, double z);
	}

	public interface Face2 : IFace2 { }

	public interface IEdge : IEntity
	{
		object GetCurve();
		CurveParamData GetCurveParams3();
		bool IsTolerant(ref double tolerance);
		object GetClosestPointOn(double x, double y, double z);
	}

	public interface Edge : IEdge { }

	public interface ILoop2
	{
		object GetNext();
		object GetFirstCoEdge();
		bool IsOuter();
		bool IsSingular();
	}

	public interface Loop2 : ILoop2 { }

	public interface ICoEdge
	{
		object GetEdge();
		object GetNext();
		bool GetSense();
	}

	public interface CoEdge : ICoEdge { }

	public interface ICurve
	{
		int Identity();
		Curve CreateTrimmedCurve2(double x1, double y1, double z1, double x2, double y2, double z2);
		Curve MakeBsplineCurve2();
		SplineParamData GetBCurveParams5(bool wantCubic, bool wantNRational, bool forceNonPeriodic, bool isClosed);
	}

	public interface Curve : ICurve { }

	public interface ICurveParamData
	{
		object StartPoint { get; }
		object EndPoint { get; }
	}

	public interface CurveParamData : ICurveParamData { }

	public interface ISplineParamData
	{
		int Dimension { get; }
		int Order { get; }
		int ControlPointsCount { get; }
		bool GetControlPoints(out object controlPoints);
		bool GetKnotPoints(ref object knots);
	}

	public interface SplineParamData : ISplineParamData { }

	public interface ISurface
	{
		object Copy();
		bool IsCone();
		object Evaluate(double u, double v, int numberOfUDerivatives, int numberOfVDerivatives);
		SurfaceParameterizationData Parameterization2();
		BSurfParamData GetBSurfParams3(bool wantCubic, bool wantNonRational, object parameterization, double tolerance, out bool sampleSurfaceClosed);
		bool AddTrimmingLoop2(int numberOfCurves, object order, object dimension, object periodic, object numberOfKnots,
			object numberOfControlPoints, object knots, object controlPointCoordinates, object uvRange);
	}

	public interface Surface : ISurface { }

	public interface ISurfaceParameterizationData
	{
		double UMin { get; }
		double UMax { get; }
		double VMin { get; }
		double VMax { get; }
	}

	public interface SurfaceParameterizationData : ISurfaceParameterizationData { }

	public interface IBSurfParamData
	{
		int ControlPointColumnCount { get; }
		int ControlPointRowCount { get; }
		int ControlPointDimension { get; }
		int UOrder { get; }
		int VOrder { get; }
		object UKnots { get; }
		object VKnots { get; }
		object GetControlPoints(int column, int row);
	}

	public interface BSurfParamData : IBSurfParamData { }

	public interface IFeature
	{
		string Name { get; set; }
		object GetFaces();
		object GetSpecificFeature2();
		bool Select(bool append);
		bool DeSelect();
	}

	public interface Feature : IFeature { }

	public interface IFeatureManager
	{
		bool IsNameUsed(int type, string name);
		Feature InsertMacroFeature3(string baseName, string progId, object macroMethods, object paramNames, object paramTypes,
			object paramValues, object dimTypes, object dimValues, object editBody, object iconFiles, int options);
	}

	public interface FeatureManager : IFeatureManager { }

	public interface IComponent2
	{
		string Name2 { get; set; }
		string ReferencedConfiguration { get; set; }
		MathTransform Transform2 { get; set; }
		bool IsSuppressed();
		bool IsHidden(bool considerSuppressed);
		object GetBodies3(int bodyType, out object bodiesInfo);
		object GetParent();
		int GetID();
		object GetModelDoc2();
		object GetMaterialPropertyValues2(int configurationOption, object configurationNames);
		object GetModelMaterialPropertyValues(string configurationName);
	}

	public interface Component2 : IComponent2 { }

	public interface ISketch
	{
		object GetSketchSegments();
	}

	public interface Sketch : ISketch { }

	public interface ISketchSegment
	{
		bool Select(bool append);
	}

	public interface SketchSegment : ISketchSegment { }

	public interface ISketchManager
	{
		bool AddToDB { get; set; }
		bool AutoSolve { get; set; }
		bool DisplayWhenAdded { get; set; }
		void Insert3DSketch(bool updateEditRebuild);
		bool SketchReplace(bool deleteOld);
		object CreateSplineByEqnParams(object properties);
	}

	public interface SketchManager : ISketchManager { }

	public interface IMathTransform { }

	public interface MathTransform : IMathTransform { }

	public interface IModeler
	{
		double GetInitKnitGapWidth();
		object CreateBodiesFromSheets2(object sheets, int options, double knitGapWidth, ref int error);
		object CreateBsplineCurve(object properties, object knots, object controlPointCoordinates);
		object CreateBsplineSurface(object properties, object uKnots, object vKnots, object controlPointCoordinates);
		object CreateBrepBody(int type, int size, object topologyValues, object pointCoordinates, object trimTolerances,
			object xyzCoordinates, object curves, object surfaces, int relationCount, object relations, object usage, object senses);
	}

	public interface Modeler : IModeler { }
}
