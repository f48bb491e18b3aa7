using System;
using System.Reflection;

namespace CoefficientViewer
{
    /// <summary>
    /// This class is used to create a new INormalizationParameter instance using reflection.
    /// </summary>
    public class NormalizationParametersCreator
    {
        private Type t;
        private MethodInfo mi;

        /// <summary>
        /// Create a new NormalizationParametersCreator instance.
        /// </summary>
        /// <param name="t">The type of INormalizationParameter to create.</param>
        public NormalizationParametersCreator(Type t)
        {
            // Rejects unrelated types at construction, not on each Create.
            if (!typeof(INormalizationParameters).IsAssignableFrom(t))
            {
                throw new ArgumentException("Cannot cast type " + t.FullName + " to a NormalizationParameter");
            }
            this.t = t;
            // Only a public static FromMinMax is accepted. Its parameters must match (double,
            // double, int), or Invoke fails later in Create.
            mi = t.GetMethod("FromMinMax", BindingFlags.Static | BindingFlags.Public);
            if (mi == null)
            {
                throw new ArgumentException("The type " + t.FullName + " does not have a FromMinMax() method");
            }
        }

        /// <summary>
        /// This method will create a new INormalizationParameter.
        /// </summary>
        public INormalizationParameters Create(double min, double max, int pixels)
        {
            // Static method, so the target is null. Exceptions from FromMinMax arrive wrapped in
            // TargetInvocationException.
            return (INormalizationParameters)mi.Invoke(null, new object[] { min, max, pixels });
        }

        /// <summary>
        /// Returns the type of INormalizationParameter this class can create as string.
        /// </summary>
        /// <returns>The type name.</returns>
        public override string ToString()
        {
            // Short type name only, for display in selection lists.
            return t.Name;
        }
    }
}
