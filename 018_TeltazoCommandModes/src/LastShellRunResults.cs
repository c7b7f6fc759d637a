/*
 * Stores the inputs of a shell run so a later run can tell whether anything changed. The body and
 * face breps are serialized into memory streams, and six numeric and boolean parameters are kept
 * alongside them, all persisted. AreSame compares the cheap parameters first, then deserializes
 * both brep pairs and compares them with AreIdenticalBreps. Dispose releases the two streams.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using System;

namespace Teltazo.CommandModes
{
	[Serializable]
	[PersistedContract("psiw.commandmodes.lastshellrunresults", 1)]
	public class LastShellRunResults : IwAObject
	{
		[PersistedField(1)]
		private MemoryStream? m_bodyBrepStream;

		[PersistedField(2)]
		public MemoryStream? m_facesBrepStream;

		[PersistedField(3)]
		private double m_shellDistance;

		[PersistedField(4)]
		private double m_clearencePercentage;

		[PersistedField(5)]
		private double m_quadSizePercentage;

		[PersistedField(6)]
		private bool m_shellOutward;

		[PersistedField(7)]
		private bool m_thicken;

		[PersistedField(8)]
		private bool m_ignoreShellFaces;

		public LastShellRunResults(IwBrep bodyBrep, IwBrep facesBrep, double shellDistance, double clearencePercentage, double quadSizePercentage, bool shellOutward, bool thicken, bool ignoreShellFaces)
		{
			// Serializing at construction fixes the snapshot, so later edits to the passed breps
			// do not change it. Each stream is rewound so the first read starts at its beginning.
			bodyBrep.WriteToMemoryStream(out m_bodyBrepStream);
			m_bodyBrepStream.Position = 0;

			facesBrep.WriteToMemoryStream(out m_facesBrepStream);
			m_facesBrepStream.Position = 0;

			m_shellDistance = shellDistance;
			m_clearencePercentage = clearencePercentage;
			m_quadSizePercentage = quadSizePercentage;
			m_shellOutward = shellOutward;
			m_thicken = thicken;
			m_ignoreShellFaces = ignoreShellFaces;
		}

		/// <summary>
		/// Doubles are compared with exact equality, so any difference at all counts as a different
		/// run.
		/// </summary>
		public bool AreSame(LastShellRunResults lastRun)
		{
			if (m_shellDistance != lastRun.m_shellDistance) return false;
			if (m_clearencePercentage != lastRun.m_clearencePercentage) return false;
			if (m_quadSizePercentage != lastRun.m_quadSizePercentage) return false;
			if (m_shellOutward != lastRun.m_shellOutward) return false;
			if (m_thicken != lastRun.m_thicken) return false;
			if (m_ignoreShellFaces != lastRun.m_ignoreShellFaces) return false;

			// Every read advances a stream's position, so all four streams are rewound before
			// reading, whatever earlier comparisons left behind.
			m_bodyBrepStream.Position = 0;
			lastRun.m_bodyBrepStream.Position = 0;
			m_facesBrepStream.Position = 0;
			lastRun.m_facesBrepStream.Position = 0;

			IwBrep.ReadFromMemoryStream(m_bodyBrepStream, out IwBrep bodyBrep);
			IwBrep.ReadFromMemoryStream(lastRun.m_bodyBrepStream, out IwBrep lastRunBodyBrep);

			if (bodyBrep.AreIdenticalBreps(lastRunBodyBrep) == false)
			{
				return false;
			}

			// The face breps are read only after the bodies have matched, which skips the second
			// deserialization whenever the bodies differ.
			IwBrep.ReadFromMemoryStream(m_facesBrepStream, out IwBrep facesBrep);
			IwBrep.ReadFromMemoryStream(lastRun.m_facesBrepStream, out IwBrep lastRunFacesBrep);

			if (facesBrep.AreIdenticalBreps(lastRunFacesBrep) == false)
			{
				return false;
			}

			return true;
		}

		protected override void Dispose(bool disposing)
		{
			// Each stream is set to null after disposal, so a repeated Dispose skips it.
			if (disposing)
			{
				if (m_bodyBrepStream != null)
				{
					m_bodyBrepStream.Dispose();
					m_bodyBrepStream = null;
				}
				if (m_facesBrepStream != null)
				{
					m_facesBrepStream.Dispose();
					m_facesBrepStream = null;
				}
			}

			base.Dispose(disposing);
		}
	}
}
