/*
 * Works out an upload destination from a file of one of two kinds: a JSON uploader definition or a
 * shell script that runs curl. FromFile picks the parser. FromSxcu looks up properties by name
 * while ignoring case, and it rejects an explicit body type other than multipart or an explicit
 * method other than POST. FromShellScript joins continued lines, records variable assignments,
 * tokenizes the first curl command and takes its headers, file field and URL, and it takes the
 * response path from a jq call. Both parsers finish in Validate, which needs an absolute http(s)
 * URL and an authorization header.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Caldevel.Upload;

/// <summary>
/// Reads a ShareX .sxcu uploader definition, which is plain JSON, or an
/// uploader written as a shell script with a curl command.
/// </summary>
public static class UploaderImporter
{
    /// <summary>
    /// A ".sxcu" extension, in any case, or text whose first non-blank character is '{' goes to the
    /// JSON parser, so a ".txt" file that holds JSON still parses as JSON; all other text is read
    /// as a shell script.
    /// </summary>
    public static UploaderConfig FromFile(string path)
    {
        var text = File.ReadAllText(path);
        return Path.GetExtension(path).Equals(".sxcu", StringComparison.OrdinalIgnoreCase)
            || text.TrimStart().StartsWith('{')
                ? FromSxcu(text)
                : FromShellScript(text);
    }

    public static UploaderConfig FromSxcu(string json)
    {
        JsonDocument doc;
        try
        {
            // Trailing commas and comments are accepted so that hand-edited definitions still
            // parse; a syntax error becomes an InvalidDataException that carries the parser's
            // message.
            doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Dit is geen geldig ShareX-uploaderbestand.\n\n" + ex.Message);
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Dit is geen geldig ShareX-uploaderbestand.");

            var body = GetString(root, "Body");
            // A missing Body or RequestMethod is accepted; only an explicit value other than
            // MultipartFormData or POST is rejected.
            if (body != null && !body.Equals("MultipartFormData", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Deze uploader verstuurt geen bestanden (misschien is het de URL-verkorter). " +
                    "Kies in Zipline de uploader voor bestanden.");

            var method = GetString(root, "RequestMethod");
            if (method != null && !method.Equals("POST", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Deze uploader gebruikt {method}; caldevel ondersteunt alleen POST.");

            // RequestURL is trimmed. An empty or missing FileFormName falls back to "file", and a
            // URL template without a json placeholder keeps the default response path.
            var config = new UploaderConfig
            {
                RequestUrl = GetString(root, "RequestURL")?.Trim() ?? string.Empty,
                FileFormName = GetString(root, "FileFormName") is { Length: > 0 } formName ? formName : "file",
                UrlPath = ExtractJsonPath(GetString(root, "URL")) ?? "files[0].url",
            };

            // String header values are copied as they are, and other JSON values are stored as raw
            // text, so true becomes "true". Headers is case-insensitive, so a later name that
            // differs only in case overwrites the earlier one.
            if (TryGetProperty(root, "Headers", out var headers) && headers.ValueKind == JsonValueKind.Object)
            {
                foreach (var header in headers.EnumerateObject())
                    config.Headers[header.Name] = header.Value.ValueKind == JsonValueKind.String
                        ? header.Value.GetString() ?? string.Empty
                        : header.Value.GetRawText();
            }

            // This runs after RequestUrl is set, so that an empty Name can fall back to the host
            // shown by DisplayName.
            config.Name = GetString(root, "Name") is { Length: > 0 } name ? name : config.DisplayName;

            return Validate(config);
        }
    }

    /// <summary>
    /// The URL field in a .sxcu is a template for how to read the answer; the
    /// part inside the braces is the JSON path to the file's link.
    /// </summary>
    private static string? ExtractJsonPath(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // Both the {json:path} and $json:path$ forms are recognised, and the first match wins. For
        // example "{json:.files[0].url}" yields "files[0].url" once it is trimmed and its leading
        // dot is removed.
        var match = Regex.Match(url, @"\{json:([^}]+)\}|\$json:([^$]+)\$");
        return !match.Success ? null : (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).Trim().TrimStart('.');
    }

    private static string? GetString(JsonElement obj, string name)
        => TryGetProperty(obj, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Scans the properties in order and returns the first whose name matches without regard to
    /// case, unlike JsonElement.TryGetProperty. When none matches it returns a default element, and
    /// GetString then gives null.
    /// </summary>
    private static bool TryGetProperty(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var property in obj.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Reads an uploader written as a shell script. Only the curl command is
    /// interpreted; that is what decides what the uploader does.
    /// </summary>
    public static UploaderConfig FromShellScript(string script)
    {
        // A backslash-newline becomes a space, so a curl command split over several lines is
        // matched as one line. The joined text is also searched later for jq.
        var joined = Regex.Replace(script, @"\\\r?\n", " ");
        var lines = joined.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        var variables = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var line in lines)
        {
            // All assignments in the script are collected before curl is tokenized, and values
            // that start with a $( command substitution are skipped. Only the first token is kept:
            // TOKEN="a b" stores "a b", but TOKEN=a b stores "a". A $name inside a value expands
            // only if that name was assigned on an earlier line.
            var assignment = Regex.Match(line, @"^\s*(?:export\s+|local\s+|readonly\s+)?([A-Za-z_][A-Za-z0-9_]*)=(.*)$");
            if (assignment.Success && !assignment.Groups[2].Value.TrimStart().StartsWith("$("))
            {
                var tokens = Tokenize(assignment.Groups[2].Value, variables);
                variables[assignment.Groups[1].Value] = tokens.FirstOrDefault() ?? string.Empty;
            }
        }

        // Takes the first line that is not a comment and has curl at its start or after
        // whitespace, (, `, | or ;. The same pattern is matched again below to find where the
        // arguments begin.
        var curlLine = lines.FirstOrDefault(l =>
            Regex.IsMatch(l, @"(^|[\s(`|;])curl\s") && !l.TrimStart().StartsWith('#'));
        if (curlLine == null)
            throw new InvalidDataException("In dit script staat geen curl-commando. Kies in Zipline de Shell Script-uploader voor bestanden.");

        var curl = Regex.Match(curlLine, @"(^|[\s(`|;])curl\s");
        var args = Tokenize(curlLine[(curl.Index + curl.Length)..], variables);

        // FileFormName starts empty so that a script without any name=@file form field can be
        // detected after the loop.
        var config = new UploaderConfig { FileFormName = string.Empty };
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            var next = i + 1 < args.Count ? args[i + 1] : null;

            switch (arg)
            {
                // In the separate forms (-H value, -F value, --url value) the value is the next
                // token, which is consumed. Attached forms such as -Hvalue are handled after the
                // switch.
                case "-H" or "--header":
                    if (next != null) { AddHeader(config, next); i++; }
                    continue;
                case "-F" or "--form":
                    if (next != null) { AddFormField(config, next); i++; }
                    continue;
                case "--url":
                    if (next != null) { config.RequestUrl = next; i++; }
                    continue;
            }

            if (arg.StartsWith("-H", StringComparison.Ordinal) && arg.Length > 2)
                AddHeader(config, arg[2..]);
            else if (arg.StartsWith("-F", StringComparison.Ordinal) && arg.Length > 2)
                AddFormField(config, arg[2..]);
            else if (config.RequestUrl.Length == 0
                     && (arg.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                         || arg.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
                config.RequestUrl = arg;
        }

        if (config.FileFormName.Length == 0)
            throw new InvalidDataException(
                "Dit script uploadt geen bestand (misschien is het de URL-verkorter). " +
                "Kies in Zipline de Shell Script-uploader voor bestanden.");

        // Searches the whole script and skips flags such as -r, quotes and a leading dot, so `jq
        // -r '.files[0].url'` gives "files[0].url". Without a jq call the default path stays.
        var jqPath = Regex.Match(joined, "\\bjq\\s+(?:-\\w+\\s+)*['\"]?\\.?([A-Za-z0-9_\\[\\]\\.]+)['\"]?");
        if (jqPath.Success && jqPath.Groups[1].Value.Length > 0)
            config.UrlPath = jqPath.Groups[1].Value;

        config.Name = config.DisplayName;

        return Validate(config);
    }

    private static void AddHeader(UploaderConfig config, string header)
    {
        // A header without a colon, or with nothing before the colon, is ignored. Content-Type is
        // dropped because the multipart body sets its own.
        var colon = header.IndexOf(':');
        if (colon <= 0)
            return;

        var name = header[..colon].Trim();
        if (!name.Equals("content-type", StringComparison.OrdinalIgnoreCase))
            config.Headers[name] = header[(colon + 1)..].Trim();
    }

    private static void AddFormField(UploaderConfig config, string field)
    {
        // Only fields in the form name=@path name the file; for example "file=@/tmp/a.png" gives
        // "file". Other fields are ignored, and the last file field wins.
        var assignment = field.IndexOf("=@", StringComparison.Ordinal);
        if (assignment > 0)
            config.FileFormName = field[..assignment].Trim();
    }

    /// <summary>
    /// shlex-style tokenizer: single and double quotes group words, backslash
    /// escapes, $name and ${name} expand against earlier assignments, and
    /// &amp; | ; &lt; &gt; ) ` and a word-initial # end the command.
    /// </summary>
    private static List<string> Tokenize(string line, IReadOnlyDictionary<string, string> variables)
    {
        var words = new List<string>();
        var word = new System.Text.StringBuilder();
        // inWord records that a word has started even if it is still empty, so '' yields an empty
        // token. quote holds the open quote character, or '\0' when none is open.
        var inWord = false;
        var quote = '\0';

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // Inside single quotes every character, including $ and backslash, is kept literally
            // until the closing quote.
            if (quote == '\'')
            {
                if (c == '\'') quote = '\0'; else word.Append(c);
                continue;
            }
            // Outside quotes a backslash escapes any character. Inside double quotes it is removed
            // only before " $ \ or `, so "a\n" stays a\n. A backslash at the very end of the line
            // falls through and is kept as a character.
            if (c == '\\' && i + 1 < line.Length)
            {
                var escaped = line[++i];
                if (quote == '"' && escaped is not ('"' or '$' or '\\' or '`'))
                    word.Append('\\');
                word.Append(escaped);
                inWord = true;
                continue;
            }
            // Expansion applies outside quotes and inside double quotes. An unknown name is kept
            // as written, for example "$HOME". i moves past the name so that the loop's increment
            // lands on the next character.
            if (c == '$' && i + 1 < line.Length
                && Regex.Match(line[(i + 1)..], @"^(?:\{([A-Za-z_][A-Za-z0-9_]*)\}|([A-Za-z_][A-Za-z0-9_]*))") is { Success: true } variable)
            {
                var name = variable.Groups[1].Success ? variable.Groups[1].Value : variable.Groups[2].Value;
                word.Append(variables.TryGetValue(name, out var value) ? value : "$" + variable.Value);
                i += variable.Length;
                inWord = true;
                continue;
            }
            if (quote == '"')
            {
                if (c == '"') quote = '\0'; else word.Append(c);
                continue;
            }
            if (c == '"' || c == '\'') { quote = c; inWord = true; continue; }
            // These characters end the whole command, so "| jq ..." never becomes a curl argument.
            // A # ends it only at the start of a word, so a#b stays one word.
            if (c is '&' or '|' or ';' or '<' or '>' or ')' or '`' or '#' && !(c == '#' && inWord))
                break;
            if (char.IsWhiteSpace(c))
            {
                if (inWord) { words.Add(word.ToString()); word.Clear(); inWord = false; }
                continue;
            }
            word.Append(c);
            inWord = true;
        }

        // Adds the last word, which was not followed by whitespace.
        if (inWord) words.Add(word.ToString());
        return words;
    }

    private static UploaderConfig Validate(UploaderConfig config)
    {
        // Without an absolute http(s) URL the error message tells an empty URL apart from one that
        // can't be used. The authorization header is matched without regard to case.
        if (!config.IsConfigured)
            throw new InvalidDataException(config.RequestUrl.Length == 0
                ? "In dit bestand staat geen server-adres."
                : "Het server-adres is niet bruikbaar:\n" + config.RequestUrl);

        if (!config.Headers.Keys.Any(k => k.Equals("authorization", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("In dit bestand staat geen token (authorization-header).");

        return config;
    }
}
