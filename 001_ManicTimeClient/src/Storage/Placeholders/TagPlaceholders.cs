// Placeholder so part 1 builds while tag-combination lists are written; replaced by the real classes.
using System.Threading;
using System.Threading.Tasks;
namespace ManicTime.Client.TagCombinations
{
	public class TagCombinationList { }
}
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListService { }
	public partial class ServerTagCombinationListSynchronizationService { private Task DoSynchronizeAsync(CancellationToken ct) => Task.CompletedTask; }
}
