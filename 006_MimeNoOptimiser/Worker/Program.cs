/*
 * Passes the command-line arguments to the optimiser worker and returns its result as the process
 * exit code.
 */
using MimeNo.Optimiser;

return await OptimiserWorkerProgram.RunWithStandardStreamsAsync(args);
