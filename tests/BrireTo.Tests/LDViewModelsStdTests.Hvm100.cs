using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ObviRa.Models;
using Xunit;

namespace BrireTo.Tests;

public partial class LDViewModelsStdTests
{
    // An HVM100 the connection server reports gets its meter model (018's ModelFactory) and view model (031's ViewModelFactory).
    [Fact]
    public async Task Hvm100MeterGetsItsModelAndViewModel()
    {
        var vm = Assert.IsType<Hvm100MeterViewModel>(await MeterVm(MeterType.HVM100));
        Assert.IsType<Hvm100MeterModel>(vm.Model);
    }
}
