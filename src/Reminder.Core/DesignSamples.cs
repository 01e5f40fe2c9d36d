/*
 * Builds a fixed preview state for the design view: six sample tasks, two active reminders,
 * default settings, runtime info and a canned conversation for each task. Timestamps are offsets
 * from JsonHelper.Now, so each call yields fresh data. The reminders' session ids match tasks
 * design-1 and design-2, which links the sample events to those tasks.
 */
using System.Text.Json.Nodes;

namespace Reminder.Core;

public static class DesignSamples
{
    public static JsonObject State()
    {
        var tasks = new JsonArray();
        string[] titles = ["供应商订单接口调整", "订单异常状态处理", "隔离环境联调检查", "分页游标兼容检查", "供应商能力声明核对", "日历房接口回归检查"];
        string[] machines = ["办公室电脑", "开发机", "家用电脑", "笔记本", "开发机", "办公室电脑"];
        // The loop index picks each task's title, machine and preview from parallel arrays, so all
        // three must keep six entries in the same order.
        for (var i = 0; i < 6; i++)
        {
            // Tasks 1 and 2 wait, 1 for input and 2 for approval; task 5 is completed and the rest
            // run; even indices get account A and odd ones account B.
            var waiting = i is 1 or 2;
            tasks.Add(new JsonObject { ["id"] = "design-" + i, ["title"] = titles[i], ["machine"] = machines[i], ["account"] = i % 2 == 0 ? "账号 A" : "账号 B", ["project"] = "hotel_hub_v3", ["status"] = waiting ? "waiting" : i == 5 ? "completed" : "running", ["brief"] = "检查未知订单状态的兼容处理，保持既有日历房接口与订单行为兼容。", ["preview"] = new[] { "正在运行离线测试…", "有一个兼容方案需要你选择", "有一项操作等待审批", "正在检查接口调用位置", "正在比对实现和测试", "结果待查看" }[i], ["updated_at"] = JsonHelper.Now - 8, ["started_at"] = JsonHelper.Now - 720, ["turn_id"] = "sample", ["waiting"] = waiting ? new JsonObject { ["id"] = "sample-question", ["kind"] = i == 1 ? "input" : "approval", ["text"] = "订单结果暂时未知时，采用哪种处理方案？", ["options"] = new JsonArray(new JsonObject { ["label"] = "保持待确认，后续查询（建议）" }, new JsonObject { ["label"] = "记录异常，转人工处理" }, new JsonObject { ["label"] = "补充说明" }) } : null });
        }
        return new JsonObject { ["now"] = JsonHelper.Now, ["tasks"] = tasks, ["events"] = SampleReminders(), ["settings"] = Store.Defaults, ["deliveries"] = new JsonArray(), ["source"] = new JsonObject { ["available"] = true, ["label"] = "设计预览 · 示例数据" }, ["runtime"] = new JsonObject { ["effective_presence"] = "attended", ["version"] = AppVersion.Value } };
    }
    /// <summary>
    /// Both reminders are active and neither has kind complete, so Decorate flags design-1 and
    /// design-2 as needing attention with no pending result.
    /// </summary>
    private static JsonArray SampleReminders() => new(new[]
    {
        new JsonObject { ["id"]="sample-input", ["session_id"]="design-1", ["kind"]="input", ["status"]="active", ["source"]="design", ["title"]="订单异常状态处理", ["machine"]="开发机", ["account"]="账号 B", ["route_stage"]="desktop", ["route_started_at"]=JsonHelper.Now-28, ["reminder_count"]=1 },
        new JsonObject { ["id"]="sample-approval", ["session_id"]="design-2", ["kind"]="approval", ["status"]="active", ["source"]="design", ["title"]="隔离环境联调检查", ["machine"]="家用电脑", ["account"]="账号 A", ["route_stage"]="desktop", ["route_started_at"]=JsonHelper.Now-28, ["reminder_count"]=1 }
    });
    /// <summary>
    /// The task is deep-cloned because it already sits in the state's tasks array and a JsonNode
    /// can have only one parent. Design-1 gets a short exchange ending in a question, and every
    /// other task a four-item exchange whose in-progress tool makes Group produce a running tools
    /// block.
    /// </summary>
    public static JsonObject Detail(JsonObject task) => JsonHelper.GetString(task, "id") != "design-1" ? new JsonObject { ["task"] = task.DeepClone(), ["readonly"]=true, ["items"] = new JsonArray(
        new JsonObject { ["id"]="m1", ["role"]="user", ["text"]="检查供应商订单接口的异常状态处理，保留现有行为，并补充离线测试。" },
        new JsonObject { ["id"]="m2", ["role"]="assistant", ["text"]="我会先核对适配器与现有测试，重点检查网关错误、业务拒绝和传输失败的区分。" },
        new JsonObject { ["id"]="m3", ["role"]="tool", ["title"]="离线测试", ["status"]="inProgress", ["text"]="1   检查订单结果分类\n2   检查兼容行为\n3   运行 HTTP 桩测试…" },
        new JsonObject { ["id"]="m4", ["role"]="assistant", ["text"]="适配逻辑已核对，正在验证未知结果不会被误判为明确失败。" }) } : new JsonObject { ["task"] = task.DeepClone(), ["readonly"]=true, ["items"] = new JsonArray(
        new JsonObject { ["id"]="d1", ["role"]="user", ["text"]="请检查订单状态未知时的处理逻辑，给出兼容方案。" },
        new JsonObject { ["id"]="d2", ["role"]="assistant", ["text"]="已核对当前实现。这里需要你选择未知结果的处理方式：" }) };
}
