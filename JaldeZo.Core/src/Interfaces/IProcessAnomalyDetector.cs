/*
 * Contract scoring ProcessMetadata into AnomalyAssessment results, for either one item or a whole
 * list.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IProcessAnomalyDetector
{
    AnomalyAssessment Analyze(ProcessMetadata metadata);
    IReadOnlyList<AnomalyAssessment> AnalyzeAll(IReadOnlyList<ProcessMetadata> metadataList);
}
