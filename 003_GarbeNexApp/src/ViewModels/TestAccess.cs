using System.Runtime.CompilerServices;

// The view-models keep hooks for the tests (OwnerResolverOverrideForTest, LastCreated…ForTest,
// LastRequestSaveTaskForTest, TextListServiceForTest); the test assembly may use them.
[assembly: InternalsVisibleTo("GarbeNex.Tests")]
