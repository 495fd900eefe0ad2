// Temporary: the namespaces some rule files import before CY.Belge and the QuestPDF replacement
// join the build. Removed when they do.
namespace CY.Belge { internal static class GeciciAdAlani { } }
namespace QuestPDF.Fluent { internal static class GeciciAdAlani { } }
namespace QuestPDF.Helpers { internal static class GeciciAdAlani { } }
namespace QuestPDF.Infrastructure { internal static class GeciciAdAlani { } }
