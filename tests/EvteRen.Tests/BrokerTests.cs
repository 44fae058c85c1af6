/*
 * Tests the broker request handler end to end. Each test builds a fresh Broker helper, which
 * writes broker.json, points the worker at a new temp folder through environment variables, and
 * drives BrokerWorker.HandleAsync with serialized responses. Registry values and scheduled tasks
 * are read and written as plain files under the folder's stub subtree, so tests can seed them and
 * check them directly. Disable and restore actions need the token from a matching preview call
 * first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace EvteRen.Tests
{
    // Builds the worker as Program.cs does, over a fresh state folder (broker.json inside) and a fresh stand-in folder.
    sealed class Broker
    {
        public const string Sid="S-1-5-21-1000";
        public const string Run="HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// Each Broker gets its own uniquely named temp folder, so records and tokens from one test
        /// never reach another.
        /// </summary>
        public readonly string State=Directory.CreateTempSubdirectory("evteren").FullName;
        public readonly BrokerWorker Worker;
        public Broker(){
            // The escaped braces produce {"ownerSid":"S-1-5-21-1000"}. The file has to exist
            // before the worker is built, because BrokerConfiguration reads the owner SID from it
            // at construction.
            File.WriteAllText(Path.Combine(State,"broker.json"),$"{{\"ownerSid\":\"{Sid}\"}}");
            // Both variables must be set before the constructor call below, which is why they come
            // first.
            Environment.SetEnvironmentVariable("SYNOVEL_BROKER_STATE",State);
            Environment.SetEnvironmentVariable("SYNOVEL_STUB_ROOT",Path.Combine(State,"stub"));
            Worker=new(NullLogger<BrokerWorker>.Instance,new BrokerConfiguration(new HostingEnvironment{EnvironmentName="Production"}));
        }
        /// <summary>
        /// Maps the HKLM Run key path onto nested folders under stub, with one file per value whose
        /// content is the command line.
        /// </summary>
        public string RunValue(string name)=>Path.Combine(State,"stub","HKLM","Software","Microsoft","Windows","CurrentVersion","Run",name);
        public string Task(string name)=>Path.Combine(State,"stub","Tasks","Synovel",name);
        public static void Seed(string file,string content){Directory.CreateDirectory(Path.GetDirectoryName(file)!);File.WriteAllText(file,content);}
        /// <summary>
        /// The caller SID is passed beside the request rather than inside it, and defaults to the
        /// owner. Exceptions thrown by HandleAsync propagate unchanged, which is why some tests
        /// expect throws rather than error codes.
        /// </summary>
        public async Task<JsonElement> Send(string action,StartupTarget? target=null,string? token=null,string sid=Sid,int version=1)=>
            JsonSerializer.SerializeToElement(await Worker.HandleAsync(new BrokerRequest{Version=version,Action=action,Target=target,ConfirmationToken=token},sid,CancellationToken.None));
        /// <summary>
        /// Runs the preview, takes its token and sends the real action for the same target, the
        /// two-step flow every change needs.
        /// </summary>
        public async Task<JsonElement> Confirmed(string preview,string action,StartupTarget target)=>
            await Send(action,target,(await Send(preview,target)).GetProperty("confirmationToken").GetString());
        public static StartupTarget RunTarget(string name)=>new(){Kind="registry",Name=name,Command="C:\\App\\app.exe",Source=Run};
    }

    public class BrokerRulesTests
    {
        [Fact]
        public async Task PingAnswersVersionOne(){
            var r=await new Broker().Send("ping");
            Assert.True(r.GetProperty("ok").GetBoolean());
            Assert.Equal(1,r.GetProperty("data").GetProperty("version").GetInt32());
        }

        /// <summary>
        /// The unknown action gets a target so its refusal comes from the action name rather than a
        /// missing target.
        /// </summary>
        [Theory]
        [InlineData(2,"ping","unsupported_version")]
        [InlineData(1,"format_disk","unknown_action")]
        [InlineData(1,"disable_startup","missing_target")]
        public async Task MalformedRequestsAreRefused(int version,string action,string code){
            var broker=new Broker();
            var r=await broker.Send(action,action=="format_disk"?Broker.RunTarget("App"):null,version:version);
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.Equal(code,r.GetProperty("code").GetString());
        }

        [Fact]
        public async Task PreviewDisableIssuesTokenForThreeMinutes(){
            var r=await new Broker().Send("preview_disable",Broker.RunTarget("App"));
            Assert.Equal("confirmation_required",r.GetProperty("code").GetString());
            Assert.Equal(48,r.GetProperty("confirmationToken").GetString()!.Length);
            // The lower bound allows for time passing between token issue and this check.
            Assert.InRange(DateTimeOffset.Parse(r.GetProperty("expiresAt").GetString()!)-DateTimeOffset.UtcNow,TimeSpan.FromMinutes(2.9),TimeSpan.FromMinutes(3));
            Assert.Equal("从系统级开机启动列表移除；软件仍可手动打开。",r.GetProperty("data").GetProperty("impact").GetString());
        }

        /// <summary>
        /// The task case differs from the task accepted in DisableSwitchesTaskOff only by the '/'
        /// in its name. Whitelist refusals surface as exceptions, not error codes.
        /// </summary>
        [Theory]
        [InlineData("HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run","App","")]
        [InlineData("ScheduledTask","Synovel/Update","\\Synovel\\")]
        public async Task WhitelistRefusesOtherTargets(string source,string name,string taskPath){
            var ex=await Assert.ThrowsAsync<InvalidOperationException>(()=>new Broker().Send("preview_disable",new StartupTarget{Name=name,Source=source,TaskPath=taskPath}));
            Assert.Equal("Broker 只接受 HKLM 启动项和非系统登录计划任务",ex.Message);
        }

        /// <summary>
        /// The four cases are a missing token, a 48-character token never issued, the real token
        /// for a different target name, and the real token sent under a different SID. All must
        /// fail, so a token is bound to both target and caller.
        /// </summary>
        [Theory]
        [InlineData("none")]
        [InlineData("wrong")]
        [InlineData("other target")]
        [InlineData("other user")]
        public async Task DisableNeedsTheTokenOfItsPreview(string mismatch){
            var broker=new Broker();
            var token=(await broker.Send("preview_disable",Broker.RunTarget("App"))).GetProperty("confirmationToken").GetString();
            var r=await broker.Send("disable_startup",Broker.RunTarget(mismatch=="other target"?"Other":"App"),
                mismatch switch{"none"=>null,"wrong"=>new string('0',48),_=>token},mismatch=="other user"?"S-1-5-21-2000":Broker.Sid);
            Assert.Equal("confirmation_invalid",r.GetProperty("code").GetString());
        }

        /// <summary>
        /// RunTarget sets no Id, so the restore preview has no record to point at.
        /// </summary>
        [Fact]
        public async Task PreviewRestoreNeedsRecordId()=>
            Assert.Equal("missing_record",(await new Broker().Send("preview_restore",Broker.RunTarget("App"))).GetProperty("code").GetString());

        [Fact]
        public void ConfigurationTakesOwnerSidFromBrokerJson(){
            // The new Broker sets the state variable to its folder. Overwriting broker.json there
            // and building a fresh configuration shows the SID is read from that file.
            File.WriteAllText(Path.Combine(new Broker().State,"broker.json"),"{\"ownerSid\":\"S-1-5-21-42\"}");
            Assert.Equal("S-1-5-21-42",new BrokerConfiguration(new HostingEnvironment{EnvironmentName="Production"}).OwnerSid);
        }
    }

    public class StartupScriptTests
    {
        /// <summary>
        /// The saved command comes from the seeded value content, which includes --tray, not from
        /// target.Command. Sending the same token a second time fails, so tokens are single use.
        /// </summary>
        [Fact]
        public async Task DisableRemovesRunValueAndSavesRecord(){
            var broker=new Broker();
            Broker.Seed(broker.RunValue("App"),"\"C:\\App\\app.exe\" --tray");
            var target=Broker.RunTarget("App");
            var token=(await broker.Send("preview_disable",target)).GetProperty("confirmationToken").GetString();
            var record=(await broker.Send("disable_startup",target,token)).GetProperty("data");
            Assert.False(File.Exists(broker.RunValue("App")));
            Assert.Equal("\"C:\\App\\app.exe\" --tray",record.GetProperty("command").GetString());
            Assert.True(File.Exists(record.GetProperty("backupPath").GetString()));
            Assert.Equal("confirmation_invalid",(await broker.Send("disable_startup",target,token)).GetProperty("code").GetString());
        }

        /// <summary>
        /// After the failed disable, history must stay empty, so no record is written before the
        /// value is found.
        /// </summary>
        [Fact]
        public async Task DisableOfAbsentRunValueFailsWithoutRecord(){
            var broker=new Broker();
            var ex=await Assert.ThrowsAsync<InvalidOperationException>(()=>broker.Confirmed("preview_disable","disable_startup",Broker.RunTarget("Gone")));
            Assert.Equal("未找到该启动项",ex.Message);
            Assert.Empty((await broker.Send("history_startup")).GetProperty("data").EnumerateArray());
        }

        [Fact]
        public async Task DisableSwitchesTaskOff(){
            var broker=new Broker();
            // A task's state is its file content, and disabling changes Ready to Disabled.
            Broker.Seed(broker.Task("Update"),"Ready");
            await broker.Confirmed("preview_disable","disable_startup",new StartupTarget{Kind="task",Name="Update",Command="update.exe",Source="ScheduledTask",TaskPath="\\Synovel\\"});
            Assert.Equal("Disabled",File.ReadAllText(broker.Task("Update")));
        }

        /// <summary>
        /// Four disables in sequence must come back in reverse order.
        /// </summary>
        [Fact]
        public async Task HistoryListsRecordsNewestFirst(){
            var broker=new Broker();
            foreach(var name in new[]{"First","Second","Third","Fourth"}){
                Broker.Seed(broker.RunValue(name),name+".exe");
                await broker.Confirmed("preview_disable","disable_startup",Broker.RunTarget(name));
            }
            var history=(await broker.Send("history_startup")).GetProperty("data").EnumerateArray().Select(x=>x.GetProperty("name").GetString());
            Assert.Equal(new[]{"Fourth","Third","Second","First"},history);
        }

        [Fact]
        public async Task RestoreWritesRunValueBackAndDropsRecord(){
            var broker=new Broker();
            Broker.Seed(broker.RunValue("App"),"app.exe --tray");
            await broker.Confirmed("preview_disable","disable_startup",Broker.RunTarget("App"));
            // The history entry deserializes into a StartupTarget carrying Id and BackupPath, and
            // serves directly as the restore target.
            var record=(await broker.Send("history_startup")).GetProperty("data")[0].Deserialize<StartupTarget>()!;
            var r=await broker.Confirmed("preview_restore","restore_startup",record);
            Assert.Equal("系统级启动项已恢复",r.GetProperty("message").GetString());
            Assert.Equal("app.exe --tray",File.ReadAllText(broker.RunValue("App")));
            Assert.False(File.Exists(record.BackupPath));
        }

        /// <summary>
        /// A well-formed but unknown id and an id holding a relative path get different messages.
        /// </summary>
        [Theory]
        [InlineData("00000000000000000000000000000000","恢复记录不存在")]
        [InlineData("../broker","恢复记录无效")]
        public async Task RestoreRefusesUnknownRecord(string id,string message){
            var target=Broker.RunTarget("App");
            target.Id=id;
            var ex=await Assert.ThrowsAsync<InvalidOperationException>(()=>new Broker().Confirmed("preview_restore","restore_startup",target));
            Assert.Equal(message,ex.Message);
        }
    }
}
