// Namespaces that the program's files import and that hold nothing of their own.
namespace VelsaLia.Helpers { }
namespace VelsaLia.Utility { }
namespace VelsaLiaEngine { }
