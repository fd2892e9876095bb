/*
 * Finds the smallest shift that lines up a moving object's start, center or end with one of a set
 * of guide positions, as long as that shift lies within a tolerance. FindBestSnap tests every
 * target against all three moving positions. It returns the signed correction to add to the
 * object's position, together with the guide it lands on. When nothing is close enough it returns
 * None. For example, with start 10, center 15, end 20, target 21 and tolerance 2, the end snaps
 * with correction +1 to guide 21.
 */
namespace TalviRen.Core.Layout;

public static class ObjectSnapMath
{
    private const double Epsilon = 1e-09;

    public static ObjectSnapResult FindBestSnap(
        double movingStart,
        double movingCenter,
        double movingEnd,
        IEnumerable<double> targets,
        double tolerance)
    {
        if (targets == null)
            throw new ArgumentNullException(nameof(targets));

        // A NaN, infinite or negative tolerance becomes zero, so only exact matches (within
        // Epsilon) can snap.
        var effectiveTolerance = double.IsFinite(tolerance) ? Math.Max(0d, tolerance) : 0d;
        var movingPositions = new[] { movingStart, movingCenter, movingEnd };

        var found = false;
        var bestDistance = double.MaxValue;
        var bestCorrection = 0d;
        var bestGuide = 0d;

        foreach (var target in targets)
        {
            if (!double.IsFinite(target))
                continue;

            foreach (var position in movingPositions)
            {
                if (!double.IsFinite(position))
                    continue;

                var correction = target - position;
                var distance = Math.Abs(correction);

                if (distance > effectiveTolerance + Epsilon)
                    continue;

                // A candidate must beat the current best by more than Epsilon, so on near ties the
                // earlier target wins, and within one target start wins over center, then end.
                if (found && !(distance < bestDistance - Epsilon))
                    continue;

                found = true;
                bestDistance = distance;
                bestCorrection = correction;
                bestGuide = target;
            }
        }

        if (!found)
            return ObjectSnapResult.None;

        return new ObjectSnapResult(true, bestCorrection, bestGuide);
    }
}

public readonly record struct ObjectSnapResult(bool IsSnapped, double Correction, double GuidePosition)
{
    public static ObjectSnapResult None => new(false, 0d, 0d);
}
