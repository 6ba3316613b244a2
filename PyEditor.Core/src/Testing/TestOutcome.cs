/*
 * Four test outcomes, with Error kept apart from Failed.
 */
namespace PyEditor.Core.Testing;
public enum TestOutcome { Passed, Failed, Error, Skipped }
