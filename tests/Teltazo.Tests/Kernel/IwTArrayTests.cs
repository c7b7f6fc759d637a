using Teltazo.SolidsSharp.Core;
using Xunit;

namespace Teltazo.Tests.Kernel
{
	/// <summary>
	/// The IwTArray rules the kernel's callers are written against.
	/// </summary>
	public class IwTArrayTests
	{
		private static IwTArray<int> Of(params int[] values)
		{
			return new IwTArray<int>(values);
		}

		[Fact]
		public void RangeEdits_UseIndexAndCount_AndReverseTakesAnExclusiveEnd()
		{
			var a = Of(1, 2, 5);
			a.InsertAt(2, 9, 2);                 // knot insertion: count copies at index
			Assert.Equal(new[] { 1, 2, 9, 9, 5 }, a.CreateArrayCopy());
			a.RemoveAt(0, 2);                    // drop the first n edges
			Assert.Equal(new[] { 9, 9, 5 }, a.CreateArrayCopy());
			a.Append(Of(7, 8));
			a.ReverseArray(1, 4);                // mesh face flip: ReverseArray(start, end + 1)
			Assert.Equal(new[] { 9, 7, 5, 9, 8 }, a.CreateArrayCopy());
			a.RotateArray(3);                    // element 3 comes first
			Assert.Equal(new[] { 9, 8, 9, 7, 5 }, a.CreateArrayCopy());
			Assert.Equal(8, a.GetWithWrapAround(-4));
			Assert.Equal(IwStatus.Error, new IwTArray<int>().RemoveLast());
		}

		[Fact]
		public void Indexer_WritesIntoStructElements_AndSizeChangesClearAndTrim()
		{
			var points = new IwTArray<IwVector3d>();
			points.SetSize(2);
			points[1].x = 4.0;                   // a[i].x = ... writes into the array
			points.LastElement.y = 5.0;
			Assert.Equal(new IwVector3d(4, 5, 0), points[1]);

			var indices = Of(1, 2, 3, 4);
			indices.SetSize(1);
			indices.SetSize(3);                  // slots given up by shrinking come back cleared
			Assert.Equal(new[] { 1, 0, 0 }, indices.CreateArrayCopy());
			indices.SetSizeExact(3);             // buffers handed on use DataArray.Length
			Assert.Equal(3, indices.DataArray.Length);
		}

		[Fact]
		public void Enumeration_SurvivesRemoval_AndCommonElementsRefillTheOutput()
		{
			var adjacent = Of(4, 6, 4, 8);
			var common = Of(99);
			adjacent.FindCommonElements(Of(4, 8), common);
			Assert.Equal(new[] { 4, 4, 8 }, common.CreateArrayCopy());
			foreach (int duplicate in common.FindDuplicates())
			{
				common.RemoveElement(duplicate);
			}
			Assert.Equal(new[] { 4, 8 }, common.CreateArrayCopy());

			int visited = 0;
			foreach (int value in adjacent)      // callers remove while walking
			{
				visited++;
				adjacent.RemoveElement(value);
			}
			Assert.Equal(2, visited);
			Assert.Equal(new[] { 6, 8 }, adjacent.CreateArrayCopy());
		}
	}
}
