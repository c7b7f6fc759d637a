using System;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Opts this type out of CLS compliance checking.
	/// </summary>
	[System.CLSCompliant(false)]
	public static class GlobalLibrary
	{
		/// <summary>
		/// Null until the host assigns it. Code that reads it must run after assignment or check
		/// for null.
		/// </summary>
		public static GlobalCallbackClass GlobalCallback { get; set; }
	}

	/// <summary>
	/// The context and callback mechanism for the environment where the commands are executed.
	/// </summary>
	public abstract class GlobalCallbackClass
	{
		/// <summary>
		/// This method disables attempts to record errors.
		/// </summary>
		public abstract void SuppressErrors();

		/// <summary>
		/// This method enables attempts to record errors.
		/// </summary>
		public abstract void UnsuppressErrors();

		/// <summary>
		/// This method saves the current viewport camera in the singleton managed in
		/// the top level executive.  
		/// </summary>
		/// <param name="camera">
		/// The camera object being set <see cref="IwCamera" />.
		/// </param>
		public abstract void SetViewportCamera(IwCamera camera);

		/// <summary>
		/// This method gets a copy of the active viewport camera from the singleton 
		/// managed in the top level executive.  
		/// </summary>
		/// <returns>
		/// A camera being returned <see cref="IwCamera"/>.
		/// </returns>
		public abstract IwCamera GetCopyOfActiveViewportCamera();

		/// <summary>
		/// This method retrieves a rendered result that can be made of the active object with selections made within the editing component.  
		/// </summary>
		/// <returns>
		/// A display state object holding the display data <see cref="DisplayState"/>.
		/// </returns>
		public abstract DisplayState GetDisplayStateOfActiveObject();

		/// <summary>
		/// This method displays an error message.
		/// </summary>
		/// <param name="errorMessage">
		/// The error message.
		/// </param>
		public abstract void DisplayError(string errorMessage);

		/// <summary>
		/// This method creates a new copy object that is in the world space from a unique identifier.  
		/// </summary>
		/// <param name="uniqueIdOfObject">
		/// An unique identifier.
		/// </param>
		/// <param name="subDConversionQuality">
		/// The subdivision conversion quality <see cref="IwSSExec.SubDQuality"/>.
		/// </param>
		/// <param name="resultObjectType">
		/// The object type with its operation geometry type <see cref="OperationGeometryType"/>.
		/// </param>
		/// <returns>
		/// A new instance container in world space <see cref="IIdentifiableContainer"/>.
		/// </returns>
		public abstract IIdentifiableContainer GetWorldSpaceGeometryCopyFromUniqueID(int uniqueIdOfObject, IwSSExec.SubDQuality subDConversionQuality, OperationGeometryType resultObjectType);

		/// <summary>
		/// This method creates graphical objects, like NURBS surfaces for refine.  
		/// </summary>
		/// <param name="baseLevelObjects">
		/// An array of objects that were used to create graphical objects.
		/// </param>
		/// <returns></returns>
		public abstract IwTArray<Object> CreateGraphicalObjects(IwTArray<Object> baseLevelObjects);

		/// <summary>
		/// This method is called by IwException when a severe error occurs  
		/// </summary>
		public abstract void SevereErrorOccured();
	}
}
