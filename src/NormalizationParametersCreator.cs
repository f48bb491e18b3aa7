using System;
using System.Reflection;

namespace CoefficientViewer
{
    /// <summary>
    /// This class is used to create a new INormalizationParameter instance using reflection.
    /// </summary>
    public class NormalizationParametersCreator
    {
        private Type type;
        private MethodInfo fromMinMax;

        /// <summary>
        /// Create a new NormalizationParametersCreator instance.
        /// </summary>
        /// <param name="type">The type of INormalizationParameter to create.</param>
        public NormalizationParametersCreator(Type type)
        {
            // Rejects unrelated types at construction, not on each Create.
            if (!typeof(INormalizationParameters).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot cast type " + type.FullName + " to a NormalizationParameter");
            }
            this.type = type;
            // Only a public static FromMinMax is accepted. Its parameters must match (double,
            // double, int), or Invoke fails later in Create.
            fromMinMax = type.GetMethod("FromMinMax", BindingFlags.Static | BindingFlags.Public);
            if (fromMinMax == null)
            {
                throw new ArgumentException("The type " + type.FullName + " does not have a FromMinMax() method");
            }
        }

        /// <summary>
        /// This method will create a new INormalizationParameter.
        /// </summary>
        public INormalizationParameters Create(double min, double max, int pixels)
        {
            // Static method, so the target is null. Exceptions from FromMinMax arrive wrapped in
            // TargetInvocationException.
            return (INormalizationParameters)fromMinMax.Invoke(null, new object[] { min, max, pixels });
        }

        /// <summary>
        /// Returns the type of INormalizationParameter this class can create as string.
        /// </summary>
        /// <returns>The type name.</returns>
        public override string ToString()
        {
            // Short type name only, for display in selection lists.
            return type.Name;
        }
    }
}
