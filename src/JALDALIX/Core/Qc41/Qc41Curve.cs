namespace JALDALIX.Core.Qc41
{
    /// <summary>One horizontal curve of the alignment (a run of same-centre arcs) or an angle break.</summary>
    public sealed class Qc41Curve
    {
        /// <summary>Station range; equal for an angle break.</summary>
        public double S0, S1;
        /// <summary>Radius; 0 marks an angle break.</summary>
        public double Radius;
        /// <summary>The curve bends left in the +dir direction.</summary>
        public bool Left;
        /// <summary>Absolute deflection (radians).</summary>
        public double Deflection;
    }
}
