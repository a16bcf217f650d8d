/*
 * Three confidence levels, declared in this order; DynamicEstimate is zero and the default.
 */
namespace PlanetFocus
{
    internal enum DeltaVReferenceConfidence
    {
        DynamicEstimate,
        ReferenceValues,
        OfficialMapKnown
    }
}
