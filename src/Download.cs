using System.Collections.Concurrent;
namespace Inf2Setup {
}
