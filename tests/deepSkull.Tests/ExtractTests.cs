/*
 * Checks Extract.ParseAgentResponse, which turns the tagged blocks of a model reply into typed
 * operations kept in reply order and in per-kind lists. The facts cover field parsing, which kinds
 * count as destructive, the errors for unclosed blocks and for replies without blocks, and how
 * text payloads are trimmed and unwrapped. The last fact parses the DeleteFile example in
 * Prompt.ConfigPrompt.
 */
using System.Linq;
using Xunit;
using static deepSkull.DeepseekAgent.Extract;

public class ExtractTests
{
    [Fact]
    public void BlocksBecomeTypedOperationsInDocumentOrder()
    {
        // The reply tag is Powershell while the enum member is PowerShell, and the verbatim string
        // keeps the backslash in the path literal.
        var response = ParseAgentResponse(@"
<UserSay>Looking.</UserSay>
<ReadFile>
    <path>C:\a.cs</path>
    <startLine>3</startLine>
    <endLine>9</endLine>
</ReadFile>
<ReplaceFile>
    <path>C:\a.cs</path>
    <line>4</line>
    <char>2</char>
    <length>5</length>
    <text>Hello</text>
</ReplaceFile>
<Powershell>dir</Powershell>");

        Assert.Empty(response.ParseErrors);
        Assert.Equal(
            new[] { AgentOperationKind.UserSay, AgentOperationKind.ReadFile, AgentOperationKind.ReplaceFile, AgentOperationKind.PowerShell },
            response.Operations.Select(o => o.Kind).ToArray());
        Assert.Equal("Looking.", response.UserMessages.Single());
        Assert.Equal("dir", response.PowerShellCommands.Single());

        var read = response.ReadFiles.Single();
        // Assert.Same shows that the typed list and the operation's Request hold the same object.
        Assert.Same(read, response.Operations[1].Request);
        Assert.Equal((@"C:\a.cs", 3, 9), (read.Path, read.StartLine, read.EndLine));

        var replace = response.ReplaceFiles.Single();
        Assert.Equal((@"C:\a.cs", 4, 2, 5, "Hello"), (replace.Path, replace.Line, replace.Char, replace.Length, replace.Text));
        Assert.True(response.HasDestructiveOperation);
    }

    [Fact]
    public void OnlyWritesAppendsInsertsReplacesAndDeletesAreDestructive()
    {
        // A Powershell block that deletes a file is still not destructive; only the five file tags
        // below are.
        Assert.False(ParseAgentResponse(
            "<ReadFile><path>a</path></ReadFile><SearchFile><path>a</path><query>q</query></SearchFile>" +
            "<ListDirectory><path>.</path></ListDirectory><Powershell>del a</Powershell>").HasDestructiveOperation);

        // Each tag gets both path and text, so every one parses whatever fields it uses.
        foreach (string tag in new[] { "WriteFileContent", "AppendText", "WriteFile", "ReplaceFile", "DeleteFile" })
            Assert.True(ParseAgentResponse($"<{tag}><path>a</path><text>x</text></{tag}>").HasDestructiveOperation, tag);
    }

    [Fact]
    public void ErrorsForUnclosedBlocksAndRepliesWithoutBlocks()
    {
        // The closed Powershell block adds no error, so the unclosed UserSay block gives the only
        // one.
        Assert.Equal(
            new[] { "Malformed <UserSay> block: missing </UserSay>." },
            ParseAgentResponse("<Powershell>dir</Powershell><UserSay>hi").ParseErrors);

        // Non-blank text with no blocks gives exactly one error, starting with this sentence.
        Assert.StartsWith("No supported operation blocks were found.", ParseAgentResponse("hello").ParseErrors.Single());

        var empty = ParseAgentResponse("  ");
        Assert.Empty(empty.Operations);
        Assert.Empty(empty.ParseErrors);

        // The ReadFile block has no path, so it is left out of Operations and only UserSay
        // remains.
        var pathless = ParseAgentResponse("<ReadFile><startLine>1</startLine></ReadFile><UserSay>ok</UserSay>");
        Assert.Equal(AgentOperationKind.UserSay, pathless.Operations.Single().Kind);
    }

    [Fact]
    public void TextPayloadsKeepTheirContent()
    {
        // The inner </text> stays in the payload, so the block ends at the last </text>; the line
        // breaks at the start and end are dropped while the two leading spaces of "  first" are
        // kept.
        var write = ParseAgentResponse("<WriteFileContent><path>a</path><text>\r\n  first\r\n</text>\r\nsecond\r\n</text></WriteFileContent>")
            .WriteFileContents.Single();
        Assert.Equal("  first\r\n</text>\r\nsecond", write.Text);

        // The spaces around the CDATA section are dropped and its content is kept literally, so
        // the </text> inside it does not end the payload.
        var append = ParseAgentResponse("<AppendText><path>a</path><text> <![CDATA[<div></text>]]> </text></AppendText>")
            .AppendTexts.Single();
        Assert.Equal("<div></text>", append.Text);
    }

    [Fact]
    public void PromptDeleteExampleSpansItsWholeLine()
    {
        string prompt = deepSkull.DeepseekAgent.Prompt.ConfigPrompt, line = "/* Testing new guidelines */";
        var delete = ParseAgentResponse(prompt.Substring(prompt.IndexOf("<DeleteFile>", prompt.IndexOf(line)))).DeleteFiles.First();
        Assert.Equal(line.Length, delete.Length);
    }
}
