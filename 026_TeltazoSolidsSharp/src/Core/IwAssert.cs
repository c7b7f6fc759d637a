using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// The kernel's checks. A failing check is reported on the debug output and the caller goes on
	/// (callers handle the bad case after the check); only <see cref="Throw()"/> and its overload
	/// raise an exception.
	/// </summary>
	public static class IwAssert
	{
		/// <summary>
		/// Reports a failed check with the place it was made.
		/// </summary>
		private static void Report(string kind, string message, string member, string file, int line)
		{
			Debug.WriteLine(string.Format("{0}: {1} ({2}, {3}:{4})", kind, message, member, file, line));
		}

		/// <summary>
		/// The kernel build's expiry check. The expiry date is not part of this source, so the check
		/// can never confirm that the build is current: it returns <see cref="IwStatus.Error"/>, and the
		/// callers go on as they always have with its result.
		/// </summary>
		public static IwStatus CheckSolidsSharpTimeBomb()
		{
			return IwStatus.Error;
		}

		/// <summary>
		/// Reports that a branch that should not be reached was reached.
		/// </summary>
		public static void Fails()
		{
			Report("IwAssert.Fails", string.Empty, string.Empty, string.Empty, 0);
		}

		/// <summary>
		/// Reports that a branch that should not be reached was reached, with a message.
		/// </summary>
		public static void Fails(string message, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			Report("IwAssert.Fails", message, member, file, line);
		}

		/// <summary>
		/// Reports a failure with a message and a number (a count or a code) beside it.
		/// </summary>
		public static void Fails(string message, int value)
		{
			Report("IwAssert.Fails", message + " " + value, string.Empty, string.Empty, 0);
		}

		/// <summary>
		/// Reports when the condition is false, with the condition's text (or a message) and the
		/// place of the check. Returns the condition.
		/// </summary>
		public static bool IsTrue(bool bCondition, [CallerArgumentExpression("bCondition")] string conditionText = "", [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = 0)
		{
			if (!bCondition)
				Report("IwAssert.IsTrue", conditionText, string.Empty, fileName, lineNumber);
			return bCondition;
		}

		/// <summary>
		/// Reports the message when the condition is false. Returns the condition.
		/// </summary>
		public static bool Assert(bool bCondition, string message, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			if (!bCondition)
				Report("IwAssert.Assert", message, member, file, line);
			return bCondition;
		}

		/// <summary>
		/// Reports when the object is null. Returns true when it is not.
		/// </summary>
		public static bool NotNull(object pObject, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			if (pObject == null)
			{
				Report("IwAssert.NotNull", string.Empty, member, file, line);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reports when the value is not greater than zero.
		/// </summary>
		public static bool GreaterThanZero(double dValue, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			if (!(dValue > 0.0))
			{
				Report("IwAssert.GreaterThanZero", dValue.ToString(), member, file, line);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reports when the vector is (near) zero, as <see cref="IwVector3d.IsZeroVector"/> tells.
		/// </summary>
		public static bool NotZeroVector(IwVector3d vector, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			if (vector.IsZeroVector())
			{
				Report("IwAssert.NotZeroVector", string.Empty, member, file, line);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reports when the value is outside [min, max] (both ends allowed).
		/// </summary>
		public static bool RangeCheck(int lMin, int lValue, int lMax, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			if (lValue < lMin || lValue > lMax)
			{
				Report("IwAssert.RangeCheck", lMin + " <= " + lValue + " <= " + lMax, member, file, line);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reports when the value is outside [min, max] (both ends allowed).
		/// </summary>
		public static bool RangeCheck(double dMin, double dValue, double dMax, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			if (dValue < dMin || dValue > dMax)
			{
				Report("IwAssert.RangeCheck", dMin + " <= " + dValue + " <= " + dMax, member, file, line);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes a note on the debug output.
		/// </summary>
		public static void Message()
		{
			Report("IwAssert.Message", string.Empty, string.Empty, string.Empty, 0);
		}

		/// <summary>
		/// Writes a note on the debug output.
		/// </summary>
		public static void Message(string message, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			Report("IwAssert.Message", message, member, file, line);
		}

		/// <summary>
		/// The text of a numbered message. The texts are not in the repository, so the number is
		/// given back as text.
		/// </summary>
		public static string Message(int lMessageNumber)
		{
			return lMessageNumber.ToString();
		}

		/// <summary>
		/// Writes a warning on the debug output.
		/// </summary>
		public static void Warning()
		{
			Report("IwAssert.Warning", string.Empty, string.Empty, string.Empty, 0);
		}

		/// <summary>
		/// Writes a warning on the debug output.
		/// </summary>
		public static void Warning(string message, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			Report("IwAssert.Warning", message, member, file, line);
		}

		/// <summary>
		/// Writes a line with a number beside it on the debug output.
		/// </summary>
		public static void WriteLine(string message, int value)
		{
			Debug.WriteLine(message + " " + value);
		}

		/// <summary>
		/// Writes a string on the debug output.
		/// </summary>
		public static void WriteDebugString(string message)
		{
			Debug.WriteLine(message);
		}

		/// <summary>
		/// Throws an <see cref="IwException"/>: the operation cannot go on.
		/// </summary>
		public static void Throw()
		{
			throw new IwException();
		}

		/// <summary>
		/// Throws the exception that matches the kind: <see cref="IwComputationFailure"/> for a
		/// computation error, <see cref="IwInvalidDataException"/> for invalid data, otherwise an
		/// <see cref="IwException"/> naming the kind.
		/// </summary>
		public static void Throw(IwThrowExceptions eKind)
		{
			switch (eKind)
			{
				case IwThrowExceptions.ComputationError:
					throw new IwComputationFailure();
				case IwThrowExceptions.InvalidData:
					throw new IwInvalidDataException();
				default:
					throw new IwException(eKind.ToString());
			}
		}
	}
}
