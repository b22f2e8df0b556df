/*
 * Tests CodexCloud.ReadPage on JSON built by serializing anonymous objects through Read. A page
 * must have a tasks array. Tasks that fail the id or address rules are dropped silently rather
 * than failing the page, and titles are tidied into names.
 */
using System.Text.Json;

namespace Deck.Tests;

public class CodexCloudReadPageTests {
    static CloudPage Read(object page) => CodexCloud.ReadPage(JsonSerializer.SerializeToElement(page));

    [Fact]
    public void APageWithoutATasksArrayIsUnreadable() {
        // A root that is an array, an object with no tasks, or tasks given as an object all throw
        // JsonException.
        foreach (var page in new object[] { new object[0], new { }, new { tasks = new { } } })
            Assert.Throws<JsonException>(() => Read(page));
    }

    [Fact]
    public void OnlyTasksWithGoodIdsOnTheirOwnAddressesAreKept() {
        // An id 201 characters long is dropped.
        var wide = new string('a', 201);
        // Kept are HTTPS addresses on chatgpt.com or chat.openai.com, in any case and on the
        // default port, whose path ends in the task's own id under /codex/tasks/,
        // /codex/cloud/tasks/ or /remote/, with a trailing slash allowed. Dropped are entries that
        // are not objects, empty, long or dotted ids, no url, http, other hosts or ports, user
        // info, a url naming another id, a deeper path and a relative url.
        var tasks = new object[] {
            "task",
            new { id = "task_e_1", url = "https://chatgpt.com/codex/tasks/task_e_1" },
            new { id = "a-2", url = "https://chat.openai.com/codex/cloud/tasks/a-2/" },
            new { id = "B3", url = "https://CHATGPT.com:443/remote/B3" },
            new { id = "", url = "https://chatgpt.com/remote/" },
            new { id = wide, url = "https://chatgpt.com/remote/" + wide },
            new { id = "c.4", url = "https://chatgpt.com/remote/c.4" },
            new { id = "t5" },
            new { id = "t6", url = "http://chatgpt.com/remote/t6" },
            new { id = "t7", url = "https://chatgpt.com.evil.example/remote/t7" },
            new { id = "t8", url = "https://chatgpt.com:8443/remote/t8" },
            new { id = "t9", url = "https://me@chatgpt.com/remote/t9" },
            new { id = "t10", url = "https://chatgpt.com/remote/t1" },
            new { id = "t11", url = "https://chatgpt.com/codex/tasks/t11/diff" },
            new { id = "t12", url = "/remote/t12" },
        };
        Assert.Equal(["task_e_1", "a-2", "B3"], Read(new { tasks }).Sessions.Select(task => task.Id));
    }

    [Fact]
    public void ATitleEqualToItsIdIsNoName() {
        var page = Read(new { tasks = new[] {
            new { id = "task_1", url = "https://chatgpt.com/remote/task_1", title = " task_1\n" },
            new { id = "task_2", url = "https://chatgpt.com/remote/task_2", title = "Fix\nlogin" },
        } });
        // Titles are trimmed and their whitespace collapsed. A title that then equals its id gives
        // no name.
        Assert.Equal([null, "Fix login"], page.Sessions.Select(task => task.Name));
    }
}
