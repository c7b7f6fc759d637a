using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using System;
using System.Linq;
using System.Text;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Solution array.
	/// </summary>
	public class IwSolutionArray : IwTArray<IwSolution>
	{
		#region Methods

		public IwSolutionArray()
		{

		}

		public IwSolutionArray(int initialSize)
			: base(initialSize)
		{

		}

		/**  
			@brief A method to recycle used solution arrays.
			@see RecycleSolution(IwSolutionArray)

			It returns a used IwSolutionArray that is not currently
			in use.  If none are available the function allocates a new IwSolutionArray object.
	
			A per-thread list of up to iRECYCLE_LIMIT solution arrays is kept to minimize
			memory allocations.
	
			Usage :	
			
			IwSolutionArray solution = IwSolutionArray.RecycleSolution();
		
		*/

		static int iRECYCLE_LIMIT =  30;

		/// <summary>
		/// This is the initial capacity of arrays created fresh when the pool is empty.
		/// </summary>
		static int  iNUM_OF_CLASSES_IN_ARRAY = 4;
		
		/// <summary>
		/// Arrays that grew beyond 64 entries are shrunk back to 64 before pooling, so the pool
		/// does not keep large buffers alive.
		/// </summary>
		static int iARRAY_THRESHOLD = 64;

		// To keep track of recycled solution arrays.
		[ThreadStatic]
		static IwTArray<IwSolutionArray> cmRecycled;


		/// <summary>
		/// Pops from this thread's pool or allocates a new array. Because the pool is ThreadStatic,
		/// an array should be returned on the same thread that took it.
		/// </summary>
		public static IwSolutionArray RecycleSolution()
		{
			if (cmRecycled == null)
			{
				// Initialize array if it doesnt exist
				cmRecycled = new IwTArray<IwSolutionArray>(iRECYCLE_LIMIT);
			}

			// Return a new IwSolutionArray
			if (cmRecycled.Size == 0)
			{
				return new IwSolutionArray(iNUM_OF_CLASSES_IN_ARRAY);
			}
			else
			{
				// Return a recycled array.
				IwSolutionArray solution;
				bool bSuccess = cmRecycled.Pop(out solution);
				return solution;
			}
		}

		/**  
		@brief Returns a provided array to the IwSolutionArray manager to be recycled.

		@param usedArray The newly used IwSolutionArray.
		@see RecycleSolution()
		
		This function returns an IwSolutionArray to the IwSolutionArray manager. It
		clears the solutions so that the IwSolutionArray can be re-used.

		Usage :	
		
		IwSolutionArray.RecycleSolution(solution);
		*/
		public static void RecycleSolution(IwSolutionArray usedArray)
		{
			if (cmRecycled == null)
			{
				// Initialize recycle manager
				cmRecycled = new IwTArray<IwSolutionArray>(iRECYCLE_LIMIT);
			}

			// Diagnostics for checking to see if the new object is already stored in the
			// recycle array.
			for (int i = 0; i < cmRecycled.Size; ++i)
			{
				// Returning the same array twice is asserted, because handing it out twice would
				// give two callers one buffer.
				if (usedArray == cmRecycled[i])
				{
					IwAssert.Fails();
				}
			}

			if (cmRecycled.Size < iRECYCLE_LIMIT)
			{

				// Prepare the solutions to be re-used.

				for (int i = 0; i < usedArray.Size; ++i)
				{
					// References held by each solution are cleared, so pooled arrays do not keep
					// model objects alive.
					usedArray[i].m_apObjects.ClearPointers();
					usedArray[i].m_apNodes.ClearPointers();
				}

				// If the list grew larger than iARRAY_THRESHOLD, reset it
				// back to its normal (smaller) size.
				if (usedArray.Size > iARRAY_THRESHOLD)
				{
					usedArray.SetDataSize(iARRAY_THRESHOLD);
				}

				// Reset the size to zero for the next use.
				usedArray.ReSet();

				// Store the array in the manager for re-use.
				cmRecycled.Push(usedArray);
			}
			else
			{
				// There is no room for this object.
				IwAssert.Message(A.ac.ij(33787));

				// Remove the object.
				usedArray.Dispose();
			}
		}
	

		public override void Add (IwSolution pNewElement)
		{
			base.Add (pNewElement);
		}

		#endregion

		#region Print
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat(A.ac.ij(33832), NodeNumber, Size);

			int iCount = 0;
			foreach (var item in this)
			{
				sb.AppendFormat(A.ac.ij(33895), iCount) ;
				sb.Append(item.ToString());
				sb.Append(A.ac.ij(33908));
				iCount += 1;
			}

			return sb.ToString();
		}

		/**  
			@brief Dump the solution array information to standard out.
		*/
		public override void Dump()
		{
			Console.WriteLine(A.ac.ij(33915), Size, DataSize);
			for (int lCount = 0; lCount < Size; lCount++)
			{
				Console.WriteLine(A.ac.ij(34000), lCount);
				GetAt(lCount).Dump();
			}
		}
		#endregion

		public void RemoveAll()
        {
			SetSize(0);
        }

	}
}
