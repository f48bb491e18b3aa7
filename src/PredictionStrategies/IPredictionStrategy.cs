/*
 * Describes a named strategy that runs as a task, given a prediction method, a copy-to-output
 * callback and a progress manager.
 */
using System.Threading.Tasks;

namespace CoefficientViewer.PredictionStrategies
{
    public delegate void CopyToOutputMethod(int coefficient, int channel);
    public delegate Task PredictionMethod(PredictionStep[] steps, bool useBasis);

    public interface IPredictionStrategy
    {
        Task Execute(PredictionMethod predictionMethod, CopyToOutputMethod copyToOutput, ProgressManager progressManager);

        string Name { get; }
        string Description { get; }
    }
}
