/*
 * Turns a text reply made of XML-like tag blocks into typed shell, message and file requests.
 * ParseAgentResponse first records an error for each supported tag whose opening has no closing
 * tag. It then collects the complete blocks of every supported tag, sorts them by position in the
 * reply, and dispatches each one by lower-cased tag name to an Add method. Each Add method reads
 * child tags from the block body through GetTagValue and drops the block when its required value
 * is blank. Otherwise it adds the request both to its kind-specific list and to the ordered
 * Operations list. Text payloads keep inner whitespace and run to the last closing tag, while
 * other values are trimmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace deepSkull.DeepseekAgent
{
    class Extract
    {
        /// <summary>
        /// One member per supported block kind, set on each AgentOperation so consumers can tell
        /// which request type Request holds.
        /// </summary>
        public enum AgentOperationKind
        {
            PowerShell,
            UserSay,
            SearchFile,
            ReadFile,
            WriteFileContent,
            AppendText,
            WriteFile,
            ReplaceFile,
            DeleteFile,
            ListDirectory
        }

        /// <summary>
        /// Request holds the trimmed string for PowerShell and UserSay, and the matching request
        /// object for every other kind; callers cast it according to Kind.
        /// </summary>
        public class AgentOperation
        {
            public AgentOperationKind Kind { get; set; }
            public object Request { get; set; }
        }

        /// <summary>
        /// StartIndex is the offset of the opening tag within the whole reply, which
        /// GetSupportedBlocks uses to put blocks of different tags back into reply order.
        /// </summary>
        private sealed class TaggedBlock
        {
            public string Tag { get; init; } = "";
            public string Body { get; init; } = "";
            public int StartIndex { get; init; }
        }

        /// <summary>
        /// Operations lists every accepted block in reply order, while the typed lists hold the
        /// same request instances grouped by kind; a block skipped for a blank path appears in
        /// neither.
        /// </summary>
        public class AgentResponse
        {
            public List<AgentOperation> Operations { get; set; } = new List<AgentOperation>();
            public List<string> ParseErrors { get; set; } = new List<string>();
            public List<string> PowerShellCommands { get; set; } = new List<string>();
            public List<string> UserMessages { get; set; } = new List<string>();
            public List<ReadFileRequest> ReadFiles { get; set; } = new List<ReadFileRequest>();
            public List<WriteFileContentRequest> WriteFileContents { get; set; } = new List<WriteFileContentRequest>();
            public List<AppendTextRequest> AppendTexts { get; set; } = new List<AppendTextRequest>();
            public List<WriteFileRequest> WriteFiles { get; set; } = new List<WriteFileRequest>();
            public List<ReplaceFileRequest> ReplaceFiles { get; set; } = new List<ReplaceFileRequest>();
            public List<DeleteFileRequest> DeleteFiles { get; set; } = new List<DeleteFileRequest>();
            public List<SearchFileRequest> SearchFiles { get; set; } = new List<SearchFileRequest>();
            public List<ListDirectoryRequest> ListDirectories { get; set; } = new List<ListDirectoryRequest>();

            /// <summary>
            /// True when any write, append, replace or delete request was accepted; PowerShell
            /// commands, reads, searches and listings do not count toward it.
            /// </summary>
            public bool HasDestructiveOperation =>
                WriteFileContents.Count > 0 ||
                AppendTexts.Count > 0 ||
                WriteFiles.Count > 0 ||
                ReplaceFiles.Count > 0 ||
                DeleteFiles.Count > 0;
        }

        public class ReadFileRequest
        {
            public string Path { get; set; } = "";
            /// <summary>
            /// StartLine and EndLine are 0 when their tag is missing or does not parse as an int,
            /// because GetIntTagValue falls back to 0.
            /// </summary>
            public int StartLine { get; set; }
            public int EndLine { get; set; }
        }

        public class WriteFileContentRequest
        {
            public string Path { get; set; } = "";
            public string Text { get; set; } = "";
        }

        public class AppendTextRequest
        {
            public string Path { get; set; } = "";
            public string Text { get; set; } = "";
        }

        public class WriteFileRequest
        {
            public string Path { get; set; } = "";
            /// <summary>
            /// Line and Char come from GetIntTagValue, so an absent or non-numeric tag yields 0
            /// rather than an error.
            /// </summary>
            public int Line { get; set; }
            public int Char { get; set; }
            public string Text { get; set; } = "";
        }

        public class ReplaceFileRequest
        {
            public string Path { get; set; } = "";
            public int Line { get; set; }
            public int Char { get; set; }
            /// <summary>
            /// Length, like Line and Char, defaults to 0 when its tag is missing or unparsable.
            /// </summary>
            public int Length { get; set; }
            public string Text { get; set; } = "";
        }

        public class DeleteFileRequest
        {
            public string Path { get; set; } = "";
            public int Line { get; set; }
            public int Char { get; set; }
            public int Length { get; set; }
        }

        public class SearchFileRequest
        {
            public string Path { get; set; } = "";
            public string Query { get; set; } = "";
        }

        public class ListDirectoryRequest
        {
            public string Path { get; set; } = "";
        }

        /// <summary>
        /// A null, empty or whitespace reply returns an empty result with no errors.
        /// Malformed-block errors do not stop parsing, so the complete blocks in the same reply are
        /// still processed.
        /// </summary>
        public static AgentResponse ParseAgentResponse(string response)
        {
            var result = new AgentResponse();

            if (string.IsNullOrWhiteSpace(response))
                return result;

            AddMalformedBlockErrors(response, result);

            foreach (var block in GetSupportedBlocks(response))
            {
                // Tags come from SupportedTags in mixed case (for example "Powershell"), so
                // lower-casing here is what lets each case label match.
                switch (block.Tag.ToLowerInvariant())
                {
                    case "powershell":
                        AddPowerShell(result, block.Body);
                        break;
                    case "usersay":
                        AddUserSay(result, block.Body);
                        break;
                    case "searchfile":
                        AddSearchFile(result, block.Body);
                        break;
                    case "readfile":
                        AddReadFile(result, block.Body);
                        break;
                    case "writefilecontent":
                        AddWriteFileContent(result, block.Body);
                        break;
                    case "appendtext":
                        AddAppendText(result, block.Body);
                        break;
                    case "writefile":
                        AddWriteFile(result, block.Body);
                        break;
                    case "replacefile":
                        AddReplaceFile(result, block.Body);
                        break;
                    case "deletefile":
                        AddDeleteFile(result, block.Body);
                        break;
                    case "listdirectory":
                        AddListDirectory(result, block.Body);
                        break;
                }
            }

            // A block dropped for a blank path or command adds no error of its own. A reply whose
            // only blocks are all empty therefore ends up with this single message.
            if (result.Operations.Count == 0 && result.ParseErrors.Count == 0)
            {
                result.ParseErrors.Add("No supported operation blocks were found. Use <UserSay>, <Powershell>, <SearchFile>, <ReadFile>, <WriteFileContent>, <AppendText>, <WriteFile>, <ReplaceFile>, <DeleteFile>, or <ListDirectory>.");
            }

            return result;
        }

        private static void AddPowerShell(AgentResponse result, string body)
        {
            // Trim removes only leading and trailing whitespace, so a multi-line command keeps its
            // inner line breaks.
            string command = TrimProtocolWhitespace(body);
            if (string.IsNullOrWhiteSpace(command))
                return;

            result.PowerShellCommands.Add(command);
            result.Operations.Add(new AgentOperation
            {
                Kind = AgentOperationKind.PowerShell,
                Request = command
            });
        }

        private static void AddUserSay(AgentResponse result, string body)
        {
            string message = TrimProtocolWhitespace(body);
            if (string.IsNullOrWhiteSpace(message))
                return;

            result.UserMessages.Add(message);
            result.Operations.Add(new AgentOperation
            {
                Kind = AgentOperationKind.UserSay,
                Request = message
            });
        }

        private static void AddSearchFile(AgentResponse result, string body)
        {
            string path = GetTagValue(body, "path");
            // Query is read before the path check and may be an empty string; only the path
            // decides whether the block is accepted.
            string query = GetTagValue(body, "query");
            if (string.IsNullOrWhiteSpace(path))
                return;

            var request = new SearchFileRequest
            {
                Path = path,
                Query = query
            };

            result.SearchFiles.Add(request);
            result.Operations.Add(new AgentOperation
            {
                Kind = AgentOperationKind.SearchFile,
                Request = request
            });
        }

        private static void AddReadFile(AgentResponse result, string body)
        {
            string path = GetTagValue(body, "path");
            if (string.IsNullOrWhiteSpace(path))
                return;

            var request = new ReadFileRequest
            {
                Path = path,
                StartLine = GetIntTagValue(body, "startLine"),
                EndLine = GetIntTagValue(body, "endLine")
            };

            result.ReadFiles.Add(request);
            result.Operations.Add(new AgentOperation
            {
                Kind = AgentOperationKind.ReadFile,
                Request = request
            });
        }

        private static void AddWriteFileContent(AgentResponse result, string body)
        {
            string path = GetTagValue(body, "path");
            if (string.IsNullOrWhiteSpace(path))
                return;

            var request = new WriteFileContentRequest
            {
                Path = path,
                Text = GetTagValue(body, "text", true)
            };

            result.WriteFileContents.Add(request);
            result.Operations.Add(new AgentOperation
            {
                Kind = AgentOperationKind.WriteFileContent,
                Request = request
            });
        }

        private static void AddAppendText(AgentResponse result, string body)
        {
            string path = GetTagValue(body, "path");
            if (string.IsNullOrWhiteSpace(path))
                return;

            var request = new AppendTextRequest
            {
                Path = path,
                Text = GetTagValue(body, "text", true)
            };

            result.AppendTexts.Add(request);
            result.Operations.Add(new AgentOperation
            {
                Kind = AgentOperationKind.AppendText,
                Request = request
            });
        }

        private static void AddWriteFile(AgentResponse result, string body)
        {
            string path = GetTagValue(body, "path");
            if (string.IsNullOrWhiteSpace(path))
                return;

            var request = new WriteFileRequest
            {
                Path = path,
                Line = GetIntTagValue(body, "line"),
                Char = GetIntTagValue(body, "char"),
                Text = GetTagValue(body, "text", true)
            };

            result.WriteFiles.Add(request);
            result.Operations.Add(new AgentOperation
            {
                Kind = AgentOperationKind.WriteFile,
                Request = request
            });
        }

        private static void AddReplaceFile(AgentResponse result, string body)
        {
            string path = GetTagValue(body, "path");
            if (string.IsNullOrWhiteSpace(path))
                return;

            var request = new ReplaceFileRequest
            {
                Path = path,
                Line = GetIntTagValue(body, "line"),
                Char = GetIntTagValue(body, "char"),
                Length = GetIntTagValue(body, "length"),
                Text = GetTagValue(body, "text", true)
            };

            result.ReplaceFiles.Add(request);
            result.Operations.Add(new AgentOperation
            {
                Kind = AgentOperationKind.ReplaceFile,
                Request = request
            });
        }

        private static void AddDeleteFile(AgentResponse result, string body)
        {
            string path = GetTagValue(body, "path");
            if (string.IsNullOrWhiteSpace(path))
                return;

            var request = new DeleteFileRequest
            {
                Path = path,
                Line = GetIntTagValue(body, "line"),
                Char = GetIntTagValue(body, "char"),
                Length = GetIntTagValue(body, "length")
            };

            result.DeleteFiles.Add(request);
            result.Operations.Add(new AgentOperation
            {
                Kind = AgentOperationKind.DeleteFile,
                Request = request
            });
        }

        private static void AddListDirectory(AgentResponse result, string body)
        {
            string path = GetTagValue(body, "path");
            if (string.IsNullOrWhiteSpace(path))
                return;

            var request = new ListDirectoryRequest
            {
                Path = path
            };

            result.ListDirectories.Add(request);
            result.Operations.Add(new AgentOperation
            {
                Kind = AgentOperationKind.ListDirectory,
                Request = request
            });
        }

        private static IEnumerable<TaggedBlock> GetSupportedBlocks(string response)
        {
            // Each tag is scanned over the whole reply independently, so a supported block written
            // inside another block's text payload is also returned as a block of its own. The '>'
            // in each searched opening tag keeps <WriteFile> from matching <WriteFileContent>.
            return SupportedTags()
                .SelectMany(tag => FindBlocks(response, tag))
                .OrderBy(block => block.StartIndex);
        }

        private static string[] SupportedTags()
        {
            // A new array is built on every call; both the block scan and the malformed-block
            // check walk this same list.
            return new[]
            {
                "Powershell",
                "UserSay",
                "SearchFile",
                "ReadFile",
                "WriteFileContent",
                "AppendText",
                "WriteFile",
                "ReplaceFile",
                "DeleteFile",
                "ListDirectory"
            };
        }

        /// <summary>
        /// A lazy iterator that pairs each opening tag with the first matching closing tag after
        /// it. For "&lt;ReadFile&gt;a&lt;ReadFile&gt;b&lt;/ReadFile&gt;c&lt;/ReadFile&gt;" it
        /// yields one body "a&lt;ReadFile&gt;b", then finds no further opening tag.
        /// </summary>
        private static IEnumerable<TaggedBlock> FindBlocks(string text, string tag)
        {
            string openTag = $"<{tag}>";
            string closeTag = $"</{tag}>";
            int index = 0;

            while (index < text.Length)
            {
                int start = text.IndexOf(openTag, index, StringComparison.OrdinalIgnoreCase);
                if (start < 0)
                    yield break;

                int bodyStart = start + openTag.Length;
                int end = text.IndexOf(closeTag, bodyStart, StringComparison.OrdinalIgnoreCase);
                // An unclosed opening tag ends the scan for this tag only. Blocks already yielded
                // stay, and AddMalformedBlockErrors reports the missing closing tag.
                if (end < 0)
                    yield break;

                yield return new TaggedBlock
                {
                    Tag = tag,
                    Body = text.Substring(bodyStart, end - bodyStart),
                    StartIndex = start
                };

                // Resuming past the closing tag keeps blocks of one tag from overlapping or being
                // yielded twice.
                index = end + closeTag.Length;
            }
        }

        /// <summary>
        /// Repeats FindBlocks' scan without producing blocks, and stops each tag at its first
        /// unclosed opening. Each tag therefore adds at most one error. With
        /// "&lt;UserSay&gt;hi&lt;/UserSay&gt;&lt;UserSay&gt;x", "hi" is still parsed and one
        /// "missing &lt;/UserSay&gt;" error is added.
        /// </summary>
        private static void AddMalformedBlockErrors(string response, AgentResponse result)
        {
            foreach (string tag in SupportedTags())
            {
                string openTag = $"<{tag}>";
                string closeTag = $"</{tag}>";
                int index = 0;

                while (index < response.Length)
                {
                    int start = response.IndexOf(openTag, index, StringComparison.OrdinalIgnoreCase);
                    if (start < 0)
                        break;

                    int bodyStart = start + openTag.Length;
                    int end = response.IndexOf(closeTag, bodyStart, StringComparison.OrdinalIgnoreCase);
                    if (end < 0)
                    {
                        result.ParseErrors.Add($"Malformed <{tag}> block: missing {closeTag}.");
                        break;
                    }

                    index = end + closeTag.Length;
                }
            }
        }

        /// <summary>
        /// Uses only the first opening tag. Plain values end at the first closing tag after it and
        /// are trimmed; payload values end at the last closing tag in the text and keep their
        /// whitespace apart from one framing line break at each end. For example, "&lt;path&gt;
        /// a.cs &lt;/path&gt;" gives "a.cs".
        /// </summary>
        private static string GetTagValue(string text, string tagName, bool preserveTextPayload = false)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            string openTag = "<" + tagName + ">";
            string closeTag = "</" + tagName + ">";
            int start = text.IndexOf(openTag, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return string.Empty;

            int valueStart = start + openTag.Length;
            int end = preserveTextPayload
                ? text.LastIndexOf(closeTag, StringComparison.OrdinalIgnoreCase)
                : text.IndexOf(closeTag, valueStart, StringComparison.OrdinalIgnoreCase);
            // Covers a missing closing tag (-1) and, in payload mode, a last closing tag that sits
            // before the opening one; both return an empty string.
            if (end < valueStart)
                return string.Empty;

            string value = text.Substring(valueStart, end - valueStart);
            // CDATA is unwrapped before framing is trimmed, so in payload mode the frame rules
            // then apply to the CDATA's inner content.
            value = UnwrapCData(value);

            return preserveTextPayload
                ? TrimTextPayloadFrame(value)
                : TrimProtocolWhitespace(value);
        }

        /// <summary>
        /// The CDATA test runs on a trimmed copy. When the markers wrap that copy, the inner
        /// content is returned exactly as written, e.g. "  &lt;![CDATA[x]]&gt;\n" gives "x".
        /// Otherwise the untrimmed original is returned so that payload framing can still be
        /// removed later.
        /// </summary>
        private static string UnwrapCData(string value)
        {
            string trimmed = TrimProtocolWhitespace(value);
            const string cdataStart = "<![CDATA[";
            const string cdataEnd = "]]>";

            if (trimmed.StartsWith(cdataStart, StringComparison.Ordinal) &&
                trimmed.EndsWith(cdataEnd, StringComparison.Ordinal))
            {
                int contentStart = cdataStart.Length;
                // Only one wrapper is removed; the length is the trimmed length minus both marker
                // lengths, so "<![CDATA[]]>" gives an empty string.
                int contentLength = trimmed.Length - cdataStart.Length - cdataEnd.Length;
                return trimmed.Substring(contentStart, contentLength);
            }

            return value;
        }

        private static string TrimProtocolWhitespace(string value)
        {
            // String.Trim strips all leading and trailing characters that char.IsWhiteSpace
            // accepts, including line breaks.
            return value.Trim();
        }

        // Agent blocks use a newline frame only around payload tags. The last
        // closing tag in the block ends the payload, so earlier closing tags
        // stay part of the text.
        // Example:
        // <WriteFileContent>
        // <path>File.cs</path>
        // <text>
        // first line
        // </text>
        // Added paragraph.
        // </text>
        // </WriteFileContent>
        // This preserves:
        // first line
        // </text>
        // Added paragraph.
        private static string TrimTextPayloadFrame(string value)
        {
            // Only one line break is taken from each end, so "\n\nabc\n" becomes "\nabc" and
            // deliberate blank lines in the payload survive.
            value = RemoveOneLeadingNewLine(value);
            value = RemoveOneTrailingProtocolLine(value);

            return value;
        }

        private static string RemoveOneLeadingNewLine(string value)
        {
            // "\r\n" is checked first so that both characters go together; a space before the line
            // break stops removal, leaving " \nabc" unchanged.
            if (value.StartsWith("\r\n", StringComparison.Ordinal))
                return value.Substring(2);

            if (value.StartsWith("\n", StringComparison.Ordinal) ||
                value.StartsWith("\r", StringComparison.Ordinal))
            {
                return value.Substring(1);
            }

            return value;
        }

        // Removes the line break that introduces the closing tag:
        // hello
        // </text>
        // becomes "hello".
        private static string RemoveOneTrailingProtocolLine(string value)
        {
            // The scan skips only spaces and tabs, so indentation in front of the closing tag does
            // not hide the line break before it.
            int i = value.Length - 1;

            while (i >= 0 && (value[i] == ' ' || value[i] == '\t'))
            {
                i--;
            }

            // An empty value, or one made only of spaces and tabs, becomes an empty string.
            if (i < 0)
                return string.Empty;

            if (value[i] == '\n')
            {
                int contentEnd = i;
                // For "hello\r\n  " the scan stops on '\n', steps back over '\r', and returns
                // "hello".
                if (i > 0 && value[i - 1] == '\r')
                    contentEnd = i - 1;

                return value.Substring(0, contentEnd);
            }

            // Handles a line break written as a lone '\r'.
            if (value[i] == '\r')
                return value.Substring(0, i);

            // With no line break at the end, the value comes back untouched, trailing spaces
            // included, so "hello  " stays "hello  ".
            return value;
        }

        /// <summary>
        /// Missing, empty, non-numeric or out-of-range values all become 0: "12" gives 12, "-3"
        /// gives -3, and "1.5" or "99999999999" gives 0.
        /// </summary>
        private static int GetIntTagValue(string text, string tagName)
        {
            string value = GetTagValue(text, tagName);
            if (int.TryParse(value, out int parsed))
                return parsed;

            return 0;
        }
    }
}
