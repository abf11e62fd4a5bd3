// Stands in for the FENRIVIO sensor head: one connection to its shell or console port, with the
// line discipline (CR-ended input, echo until `stty -echo`), the login console, the shell
// commands that the FENRIVIO library sends, and the head's console once `fenrivio -c` runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FenrivioDevice
{
    public class TerminalSession
    {
        private const string DataPath = "/usr/fenrivio/data/";
        private enum State { Login, Shell, Console }

        private readonly Head head;
        private readonly Stream stream;
        private readonly bool isShellPort;
        private readonly object locker = new object();
        private State state;
        private bool echo = true;
        private bool closed;
        private string shellPrompt;

        public TerminalSession(Head head, Stream stream, bool isShellPort)
        {
            this.head = head;
            this.stream = stream;
            this.isShellPort = isShellPort;
        }

        /// <summary>Serves the connection until it closes or the shell port's shell exits.</summary>
        public void Run()
        {
            try
            {
                if (isShellPort)
                {
                    lock (locker)
                    {
                        state = State.Shell;
                        shellPrompt = "/ # ";
                        Write("FENRIVIO sensor head shell\r\n");
                        Prompt();
                    }
                }

                var line = new StringBuilder();
                int previous = -1, b;
                while (!closed && (b = stream.ReadByte()) >= 0)
                {
                    bool lf = b == '\n' && previous == '\r';
                    previous = b;
                    if (lf)
                        continue;
                    if (b == 3)
                    {
                        line.Clear();
                        lock (locker)
                        {
                            if (echo) Write("^C\r\n");
                            Prompt();
                        }
                    }
                    else if (b == '\r' || b == '\n')
                    {
                        var command = line.ToString();
                        line.Clear();
                        lock (locker)
                            Handle(command);
                    }
                    else
                        line.Append((char)b);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                head.Detach(this);
            }
        }

        /// <summary>Sends a record, followed by the console prompt, while the console is attached.</summary>
        public void SendRecord(string record)
        {
            lock (locker)
            {
                try
                {
                    if (state == State.Console && !closed)
                        Write(record + "\r\n> ");
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        private void Write(string text)
        {
            var bytes = Encoding.Latin1.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private void Prompt()
        {
            Write(state == State.Login ? "FENRIVIO login: " : state == State.Console ? "> " : shellPrompt);
        }

        private void Handle(string command)
        {
            if (echo)
                Write(command + "\r\n");
            var trimmed = command.Trim();
            switch (state)
            {
                case State.Login:
                    if (trimmed == "fenrivio")
                    {
                        // The login shell starts and stays in the home folder.
                        state = State.Shell;
                        shellPrompt = "~ $ ";
                        Write(shellPrompt);
                        return;
                    }
                    if (trimmed.Length > 0)
                        Write("Login incorrect\r\n");
                    break;
                case State.Console:
                    if (trimmed == "exit")
                    {
                        state = State.Shell;
                        head.Detach(this);
                    }
                    else
                        Write(head.Execute(trimmed));
                    break;
                default:
                    RunShell(command);
                    break;
            }
            if (!closed)
                Prompt();
        }

        private void RunShell(string command)
        {
            string redirect;
            bool append;
            var words = Words(command, out redirect, out append);
            if (words.Count == 0)
                return;
            var args = words.Skip(1).ToList();
            try
            {
                switch (words[0])
                {
                    case "stty":
                        // Any stty call sets echo on unless its words include -echo, so even a
                        // bare stty turns echo back on. A real stty changes only the settings it
                        // is given, and with none it prints them.
                        echo = !args.Contains("-echo");
                        break;
                    case "fenrivio":
                        Write("FENRIVIO Console - Connected to FENRIVIO\r\n");
                        state = State.Console;
                        head.Attach(this);
                        break;
                    case "cat":
                        // With no file names this prints nothing, where a real cat reads its
                        // standard input.
                        foreach (var file in args)
                            foreach (var line in File.ReadAllLines(Map(file)))
                                Write(line + "\r\n");
                        break;
                    case "echo":
                        var text = string.Join(" ", args) + "\n";
                        if (redirect == null)
                            Write(text.Replace("\n", "\r\n"));
                        else if (append)
                            File.AppendAllText(Map(redirect), text);
                        else
                            File.WriteAllText(Map(redirect), text);
                        break;
                    case "cp":
                        // With fewer than two operands the index error is reported as "No such
                        // file or directory", where a real cp reports a missing operand.
                        File.Copy(Map(args[0]), Map(args[1]), true);
                        break;
                    case "rm":
                        // The first missing file stops the loop, so later files stay undeleted; a
                        // real rm reports each missing operand and goes on with the rest.
                        foreach (var file in args)
                        {
                            if (!File.Exists(Map(file)))
                                throw new FileNotFoundException(file);
                            File.Delete(Map(file));
                        }
                        break;
                    case "du":
                        foreach (var pattern in args)
                        {
                            // The pattern is matched here by .NET wildcard rules rather than
                            // expanded by the shell, and sizes are file lengths rounded up to KiB,
                            // while du counts allocated blocks.
                            var found = Directory.GetFiles(head.DataDir, Path.GetFileName(Map(pattern))).OrderBy(f => f).ToList();
                            if (found.Count == 0)
                                throw new FileNotFoundException(pattern);
                            foreach (var file in found)
                                Write(string.Format("{0}\t{1}{2}\r\n", (new FileInfo(file).Length + 1023) / 1024, DataPath, Path.GetFileName(file)));
                        }
                        break;
                    case "date":
                        var format = args.FirstOrDefault(a => a.StartsWith("+"));
                        // The time is always UTC and options such as -u are ignored; the default
                        // zero-pads the day, where POSIX date's default pads it with a space (%e).
                        Write(Head.FormatDate(DateTime.UtcNow, format == null ? "%a %b %d %H:%M:%S UTC %Y" : format.Substring(1)) + "\r\n");
                        break;
                    case "exit":
                        if (isShellPort)
                            closed = true;
                        else
                        {
                            state = State.Login;
                            echo = true;
                        }
                        break;
                    default:
                        Write("sh: " + words[0] + ": not found\r\n");
                        break;
                }
            }
            catch (Exception exc) when (exc is IOException || exc is ArgumentOutOfRangeException)
            {
                Write(words[0] + ": " + (args.Count > 0 ? args[args.Count - 1] : string.Empty) + ": No such file or directory\r\n");
            }
        }

        /// <summary>Maps the head's data folder onto the stand-in's; other paths exist nowhere.</summary>
        private string Map(string path)
        {
            if (!path.StartsWith(DataPath) || path.IndexOf('/', DataPath.Length) >= 0)
                throw new FileNotFoundException(path);
            return Path.Combine(head.DataDir, path.Substring(DataPath.Length));
        }

        /// <summary>
        /// Splits a command line into sh words: a backslash keeps the next character, single quotes
        /// keep what they enclose, and an unquoted &gt; or &gt;&gt; names the file that output goes to.
        /// </summary>
        private static List<string> Words(string command, out string redirect, out bool append)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool inWord = false, toFile = false;
            redirect = null;
            append = false;
            for (int i = 0; i <= command.Length; i++)
            {
                // Double quotes are not handled and stay in the word as plain characters, unlike
                // sh, where they quote what they enclose.
                char c = i < command.Length ? command[i] : ' ';
                if (c == '\\' && i + 1 < command.Length)
                {
                    word.Append(command[++i]);
                    inWord = true;
                }
                else if (c == '\'')
                {
                    int end = command.IndexOf('\'', i + 1);
                    if (end < 0) end = command.Length;
                    word.Append(command, i + 1, end - i - 1);
                    i = end;
                    inWord = true;
                }
                else if (c == ' ' || c == '\t' || c == '>')
                {
                    if (inWord)
                    {
                        if (toFile) redirect = word.ToString();
                        else words.Add(word.ToString());
                        toFile = false;
                    }
                    word.Clear();
                    inWord = false;
                    if (c == '>')
                    {
                        toFile = true;
                        append = i + 1 < command.Length && command[i + 1] == '>';
                        if (append) i++;
                    }
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }
            return words;
        }
    }
}
