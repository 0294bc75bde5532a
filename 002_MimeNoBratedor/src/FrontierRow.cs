/*
 * Immutable record of one frontier point's training and validation risk and return, its efficiency
 * and feasibility flags, and optional target outcomes.
 */
using System.Security.Cryptography;

namespace MimeNo.Bratedor;

public sealed record FrontierRow(int PolicyIndex,string Policy,string Model,int Month,string Perspective,string RiskMeasure,double Confidence,double TrainingMean,double TrainingRisk,double ValidationMean,double ValidationRisk,bool TrainingEfficient,bool TrainingFeasible,bool ValidationFeasible,double? ReturnTarget,bool? TrainingTargetReached,bool? ValidationTargetReached,string Method,string? Endpoint=null);
