/*
 * Flags a control point whose residual stands out from the rest of the set. Each point's leverage
 * comes from how far its pixel lies from the centroid. Each residual is divided by sqrt(1 -
 * leverage), so points with high leverage are not under-weighted. A point is returned only if its
 * adjusted value beats the next-highest by the ratio below.
 */
using DorneBex.DataSync.Georeferencing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galsanex.ViewModel.Georeferencing;

internal static class GcpOutlierFinder
{
	/// <summary>
	/// Example: worst 2.3 against a second-worst of 2.0 exceeds 2.2, so it is flagged. A worst of
	/// 2.2 does not exceed 2.2, so null is returned.
	/// </summary>
	private const double StandOutRatio = 1.1;
	private const double MinimumFreedom = 1e-9;

	/// <summary>
	/// Identifies a control point whose residual stands out from the remaining points.
	/// </summary>
	public static int? FindOutlier(IReadOnlyList<GroundControlPoint> controlPoints, IReadOnlyList<double> residualsPixels)
	{
		double[] leverages = CalculateLeverages(controlPoints);
		List<double> studentized = residualsPixels
			.Select((residual, index) => 1 - leverages[index] > MinimumFreedom
				? residual / Math.Sqrt(1 - leverages[index])
				: 0)
			.ToList();

		// The comparison is strict, so a tie keeps the earlier index.
		int worst = 0;
		for (int index = 1; index < studentized.Count; index++)
		{
			if (studentized[index] > studentized[worst])
			{
				worst = index;
			}
		}
		// With a single point, the second-worst defaults to 0, so any positive residual is
		// flagged.
		double secondWorst = studentized
			.Where((_, index) => index != worst)
			.DefaultIfEmpty(0)
			.Max();

		return studentized[worst] > secondWorst * StandOutRatio ? worst : null;
	}

	private static double[] CalculateLeverages(IReadOnlyList<GroundControlPoint> controlPoints)
	{
		int count = controlPoints.Count;
		double meanX = controlPoints.Average(point => point.PixelX);
		double meanY = controlPoints.Average(point => point.PixelY);
		double sxx = 0;
		double syy = 0;
		double sxy = 0;

		foreach (GroundControlPoint controlPoint in controlPoints)
		{
			double dx = controlPoint.PixelX - meanX;
			double dy = controlPoint.PixelY - meanY;
			sxx += dx * dx;
			syy += dy * dy;
			sxy += dx * dy;
		}

		double determinant = sxx * syy - sxy * sxy;
		return controlPoints
			.Select(point =>
			{
				double dx = point.PixelX - meanX;
				double dy = point.PixelY - meanY;
				// The leverage is 1/n plus d·S⁻¹·d, where S is the centered scatter matrix
				// [[sxx,sxy],[sxy,syy]]. Its inverse is [[syy,-sxy],[-sxy,sxx]]/determinant.
				return 1.0 / count + (dx * dx * syy - 2 * dx * dy * sxy + dy * dy * sxx) / determinant;
			})
			.ToArray();
	}
}
