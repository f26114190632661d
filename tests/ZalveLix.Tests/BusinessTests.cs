using Microsoft.AspNetCore.Builder;
using ZalveLix.Business;
using ZalveLix.Foundation;
using ZalveLix.Models;
using ZalveLix.Stubs.CloudServer;

// ApiUri.Base and the remembered user (V.UserDataDir) are process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveLix.Tests;

/// <summary>
/// VLogic against the cloud-service stand-in started on 127.0.0.1
/// </summary>
public class BusinessTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before the test method, so the null-forgiving
    /// default is never read.
    /// </summary>
    private WebApplication server = null!;

    /// <summary>
    /// StartAsync yields the app and its base URL; the tuple assignment stores both, so every later
    /// VLogic call in this test goes to this server.
    /// </summary>
    public async Task InitializeAsync() => (server, ApiUri.Base) = await CloudServer.StartAsync();

    public async Task DisposeAsync() => await server.DisposeAsync();

    /// <summary>
    /// The null-forgiving chain turns a null reply, as from an unreachable service, into a
    /// NullReferenceException rather than an assertion failure.
    /// </summary>
    private static async Task<List<CloudPhoneModel>> Phones() => (await VLogic.GetCloudPhoneListAll())!.As()!.diskInfo;

    [Fact]
    public async Task ListsPhonesGroupsAndMountsOne()
    {
        var phones = await Phones();
        var groups = (await VLogic.GetMultiWindowMonitorGroupList())!.As<List<PhoneGroupModel>>("data")!;
        Assert.Equal(9, phones.Count);
        Assert.Equal(2, groups.Count);
        // Every phone's groupId must match one of the two listed groups.
        Assert.All(phones, p => Assert.Contains(groups, g => g.id == p.groupId));
        // The single device under maintenance counted here is 1003, which the later calls refuse.
        Assert.Equal(1, (await VLogic.GetUserCardStatusList())!.As<int>("maintenanceNumber"));

        // Device 1002 is the PaaS device; its forward servers are what StreamTests connects
        // through.
        var paas = (await VLogic.GetRbd2(1002))!.As()!;
        Assert.True(paas.IsPaaS);
        Assert.NotEmpty(paas.paasConnectInfo!.instanceInfo!.forwardServer!);
        // A refusal still gives a non-null reply, with IsSuccess false and the service's message
        // kept in msg.
        var maintained = (await VLogic.GetRbd2(1003))!;
        Assert.False(maintained.IsSuccess);
        Assert.Equal("设备维护中", maintained.msg);
    }

    [Fact]
    public async Task RenamesAListAndKeepsTheMessageOfARefusal()
    {
        Assert.True((await VLogic.UpdateDiskNameList([(1001, "A-01"), (1004, "B-01")]))!.IsSuccess);
        var names = (await Phones()).ToDictionary(x => x.id, x => x.diskName);
        Assert.Equal(("A-01", "B-01"), (names[1001], names[1004]));

        // The refused rename must not touch the earlier name: 1001 still reads "A-01" afterwards.
        var refused = (await VLogic.UpdateDiskNameList([(1001, "a name longer than twelve")]))!;
        Assert.False(refused.IsSuccess);
        Assert.False(string.IsNullOrEmpty(refused.msg));
        Assert.Equal("A-01", (await VLogic.GetPhoneObj(1001))!.As()!.diskName);
    }

    [Fact]
    public async Task MovesDevicesToAnotherGroupAndBackWhenItIsRemoved()
    {
        Assert.True((await VLogic.AddMultiWindowMonitorGroup("新分组"))!.IsSuccess);
        // The new group's id is found by name in the list.
        var group = (await VLogic.GetMultiWindowMonitorGroupList())!.As<List<PhoneGroupModel>>("data")!.Single(g => g.groupName == "新分组");
        Assert.True((await VLogic.MoveMultiWindowMonitorGroupData(group.id, [1001, 1002]))!.IsSuccess);
        // Assert.Equal compares sequences in order, so the service must list 1001 before 1002.
        Assert.Equal([1001, 1002], (await Phones()).Where(p => p.groupId == group.id).Select(p => p.id));

        Assert.True((await VLogic.DelMultiWindowMonitorGroupOp(group.id))!.IsSuccess);
        // Once its group is deleted, device 1001 reports groupId 1.
        Assert.Equal(1, (await VLogic.GetPhoneObj(1001))!.As()!.groupId);
    }

    [Fact]
    public async Task PushesFilesAndReadsThePushRecords()
    {
        // Every record returned with the first argument 1 must have the ".apk" suffix.
        var apks = (await VLogic.GetPhoneFileRecords(1, 1, 500))!.As()!.list;
        Assert.All(apks, f => Assert.Equal(".apk", f.suffix));
        Assert.True((await VLogic.CardPushFile([apks[0].id], [1001, 1004]))!.IsSuccess);

        var records = (await VLogic.GetFilePushRecord([apks[0].id], 1, 100))!.As()!.list;
        // One push record per target device; the order of records is not relied on, hence Order()
        // before comparing.
        Assert.Equal([1001, 1004], records.Select(r => r.userCardId).Order());
        Assert.All(records, r => Assert.Equal(apks[0].fileName, r.fileName));
    }

    [Fact]
    public async Task TransferredDevicesLeaveTheListOnlyWithTheSecondaryPassword()
    {
        // The secondary password goes through V.GetRsaPassword before sending; "000000" is the
        // wrong one and leaves 1001 listed.
        var wrong = (await VLogic.TransferOperate("13800000000", [1001, 1004], await V.GetRsaPassword("000000"), 1))!;
        Assert.Equal((false, "二级密码错误"), (wrong.IsSuccess, wrong.msg));
        Assert.Contains(await Phones(), p => p.id == 1001);

        Assert.True((await VLogic.TransferOperate("13800000000", [1001, 1004], await V.GetRsaPassword("135790"), 1))!.IsSuccess);
        Assert.DoesNotContain(await Phones(), p => p.id is 1001 or 1004);
        // A transfer of two devices shows up as a single record with count 2.
        Assert.Equal(2, (await VLogic.GetTransferRecodeByClient(1, 500))!.As()!.list.Single().count);
    }

    [Fact]
    public async Task ABatchWithADeviceUnderMaintenanceNamesExactlyThatDevice()
    {
        // Status 10001 marks a partly failed batch.
        var api = (await VLogic.Reboot([1001, 1003, 1004]))!;
        Assert.Equal(10001, api.status);
        // data names the failed device by 880003, not by its card id 1003.
        Assert.Equal([880003L], VPartialSupport.ParseFailedIdSet(api.data));
        // 1001 keeps businessStatus 0, so none of the batch is applied when one device fails.
        Assert.Equal(0, (await VLogic.GetPhoneObj(1001))!.As()!.businessStatus);

        // Only a batch without 1003 succeeds and moves 1001 to status 8.
        Assert.True((await VLogic.Reboot([1001, 1004]))!.success);
        Assert.Equal(8, (await VLogic.GetPhoneObj(1001))!.As()!.businessStatus);
    }

    [Fact]
    public async Task GroupControlSessionLeavesOutTheDeviceThatCanNotJoin()
    {
        var refused = (await VLogic.MultiControlStart([1001, 1003], 1001))!;
        // Unlike the reboot, a refused group-control start names the failed device by its card id,
        // 1003.
        Assert.Equal([1003L], VPartialSupport.ParseFailedIdSet(refused.data));

        var session = (await VLogic.MultiControlStart([1001, 1004], 1001))!.As()!;
        Assert.Equal(2, session.links.Count);
        var added = (await VLogic.MultiControlAdd([1002, 1003], session.sessionId))!.As()!;
        // Adding 1002 and 1003 yields one new link; 1003 comes back in failList instead of failing
        // the call.
        Assert.Single(added.links);
        Assert.Equal([1003L], added.failList);
        Assert.True((await VLogic.MultiControlChangeMaster(session.sessionId, 1002))!.IsSuccess);
        Assert.True((await VLogic.MultiControlStop(session.sessionId))!.IsSuccess);
        // A second stop of the same session is refused.
        Assert.False((await VLogic.MultiControlStop(session.sessionId))!.IsSuccess);
    }

    [Fact]
    public async Task ChangesADeviceOnlyWhenNothingIsLeftToPay()
    {
        // LoadMealIcon fills both V collections: the distinct list has one entry per phoneType,
        // while the dictionary keeps both A1 entries.
        await V.LoadMealIcon();
        Assert.Equal(["A1", "B2"], V.MealIconListDistinct.Select(x => x.Info.phoneType));
        Assert.Equal(2, V.MealIconDictionary["A1"].Count);
        var products = (await VLogic.GetChangePackageList([1001]))!.SelectMany(x => x.mealUpgradeProductVOList!).ToList();

        // Status 2300 is the refusal here, and 1004 keeps its resource id 880004.
        var unpaid = (await VLogic.SelectReplaceCloud([1004], products.First(x => x.phoneType == "B2").id, 0, 1))!;
        Assert.Equal(2300, unpaid.status);
        Assert.Equal(880004, (await VLogic.GetPhoneObj(1004))!.As()!.resourceId);

        Assert.True((await VLogic.SelectReplaceCloud([1001], products.First(x => x.androidVersion == "12").id, 1, 1))!.IsSuccess);
        var changed = (await VLogic.GetPhoneObj(1001))!.As()!;
        // After the change, 1001 reports status 11, Android "12" and a resource id other than its
        // former 880001.
        Assert.Equal((11, "12"), (changed.businessStatus, changed.androidVersion));
        Assert.NotEqual(880001, changed.resourceId);
    }

    [Fact]
    public async Task AnUnreachableServiceGivesNull()
    {
        // The server is stopped but still disposed by DisposeAsync; VLogic then returns null
        // instead of throwing.
        await server.StopAsync();
        Assert.Null(await VLogic.GetCloudPhoneListAll());
        Assert.Null(await VLogic.Reboot([1001]));
    }
}

/// <summary>
/// Writes to the real zalvelix.db under V.UserDataDir, restored by KeptFile, and uses a random id
/// so its rows cannot clash with rows already there.
/// </summary>
public class VSQLiteTests
{
    [Fact]
    public async Task KeepsOneRowPerKey()
    {
        using var kept = new KeptFile(Path.Combine(V.UserDataDir, "zalvelix.db"));
        long id = Random.Shared.NextInt64(1, long.MaxValue);
        VSQLite.Insert(new PhoneWindowDataModel { Id = id, X = 1 });
        // Insert on an existing key replaces the row: X reads 2 and the id occurs once.
        VSQLite.Insert(new PhoneWindowDataModel { Id = id, X = 2 });
        Assert.Equal(2, VSQLite.Select<PhoneWindowDataModel, long>(id)!.X);
        Assert.Single(VSQLite.Select<PhoneWindowDataModel>(), x => x.Id == id);

        var package = $"com.test.{id}";
        VSQLite.InsertNew(new AppPackageModel { PackageName = package, AppName = "first" });
        // InsertNew on an existing key keeps the first row, so AppName stays "first".
        VSQLite.InsertNew(new AppPackageModel { PackageName = package, AppName = "second" });
        Assert.Equal("first", VSQLite.Select<AppPackageModel>().Single(x => x.PackageName == package).AppName);

        await VSQLite.InsertAsync(new CloudPhoneMountModel2 { id = id, model = "{}" });
        Assert.NotNull(await VSQLite.SelectByPrimaryKeyAsync<CloudPhoneMountModel2>(id.ToString()));
        // The interpolated id is a long, so the statement holds only digits; after the delete, the
        // primary-key lookup gives null.
        await VSQLite.ExecuteNonQueryAsync($"delete from cloud_phone_mount2 where id = {id}");
        Assert.Null(await VSQLite.SelectByPrimaryKeyAsync<CloudPhoneMountModel2>(id.ToString()));
    }
}
