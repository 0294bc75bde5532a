namespace MimeNo.Optimiser;

/// <summary>Return codes of the HiGHS C API (kHighsStatus...).</summary>
public enum HighsStatus { Error = -1, OK = 0, Warning = 1 }

/// <summary>Model status codes of the HiGHS C API (kHighsModelStatus...).</summary>
public enum HighsModelStatus
{
    Notset = 0, LoadError = 1, ModelError = 2, PresolveError = 3, SolveError = 4, PostsolveError = 5, ModelEmpty = 6,
    Optimal = 7, Infeasible = 8, UnboundedOrInfeasible = 9, Unbounded = 10, ObjectiveBound = 11, ObjectiveTarget = 12,
    TimeLimit = 13, IterationLimit = 14, Unknown = 15, SolutionLimit = 16, Interrupt = 17, MemoryLimit = 18,
}

/// <summary>Primal and dual solution status codes of the HiGHS C API (kHighsSolutionStatus...).</summary>
public enum HighsSolutionStatus { None = 0, Infeasible = 1, Feasible = 2 }

/// <summary>Objective sense codes of the HiGHS C API (kHighsObjSense...).</summary>
public enum ObjectiveSense { Minimize = 1, Maximize = -1 }
