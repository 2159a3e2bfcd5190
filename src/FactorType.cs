namespace Fractron2
{
    /// <summary>
    /// The variations a branch mixes, in the order of Branch.GetFactor.
    /// </summary>
    public enum FactorType
    {
        Linear,
        Sinusoidal,
        Spherical,
        Swirl,
        Horseshoe,
        Polar,
        Handkerchief,
        Heart,
        Disc,
        Spiral,
        Hyperbolic,
        Diamond,
        Ex,
        Julia,
        Lorentz
    }
}
