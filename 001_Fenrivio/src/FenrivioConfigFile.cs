using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fenrivio
{
    /// <summary>
    /// Represents a config file.
    /// </summary>
    public class FenrivioConfigFile
    {
        /// <summary>
        /// Keeps every line in file order so that writing the file back preserves comments and
        /// layout. It stays null until the file is loaded.
        /// </summary>
        private List<Line> lines;
        /// <summary>
        /// Maps each name to the same VariableLine object held in lines, so changing a value here
        /// also changes the written output.
        /// </summary>
        private Dictionary<string, VariableLine> variables = new Dictionary<string, VariableLine>();

        /// <summary>
        /// Initializes a new instance of the <see cref="FenrivioConfigFile"/> class.
        /// </summary>
        public FenrivioConfigFile()
        {
        }

        /// <summary>
        /// Parses a dalaconfig.ini file into memory.
        /// </summary>
        /// <param name="sr">The reader that will be used to read the content.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Config file has already been loaded.</exception>
        public static FenrivioConfigFile FromReader(TextReader sr)
        {
            // Only FromReader fills lines. An instance made with the public constructor has a null
            // list, so SetVariable or WriteToStream on it throws.
            FenrivioConfigFile result = new FenrivioConfigFile();
            result.InitFromStream(sr);
            return result;
        }

        private void InitFromStream(TextReader sr)
        {
            // Stops a second load from appending to lines that are already filled.
            if (lines != null)
                throw new Exception("Config file has already been loaded.");
            lines = new List<Line>();
            while (true)
            {
                string line = sr.ReadLine();
                if (line == null)
                    return;
                // A line is a comment only if '#' is its very first character. An indented "# a=b"
                // contains '=' and is read as a variable.
                if (line.StartsWith("#"))
                    lines.Add(new TextLine(line));
                else if (line.Contains("="))
                {
                    // Splits at the first '=', so the value may itself contain '='. For example "a
                    // = b=c" gives name "a" and value "b=c".
                    int i = line.IndexOf('=');
                    string name = line.Substring(0, i).Trim();
                    string value;
                    // A trailing '=' gives an empty value. Substring would also return empty here,
                    // so this branch only makes that case explicit.
                    if ((line.Length - 1) == i)
                        value = string.Empty;
                    else
                        value = line.Substring(i + 1).Trim();
                    // If a name appears twice, the later value overwrites the earlier one and only
                    // the first line's position is kept.
                    SetVariable(name, value);
                }
                else lines.Add(new TextLine(line));
            }
        }

        /// <summary>
        /// Writes this instance to a specified stream.
        /// </summary>
        /// <param name="sw">The stream.</param>
        public void WriteToStream(StreamWriter sw)
        {
            WriteFromSource(sw);
        }

        /// <summary>
        /// Writes to a stream from the data stored from reading in source
        /// </summary>
        /// <param name="sw">The stream writer to which to write.</param>
        private void WriteFromSource(StreamWriter sw)
        {
            // Variable lines are written in the form "name = value", so spacing around '=' is
            // normalised on every save.
            foreach (var line in lines)
                sw.WriteLine(line);
        }

        /// <summary>
        /// Returns all lines.
        /// </summary>
        /// <returns></returns>
        public string[] GetLines()
        {
            return lines.ConvertAll(
                new Converter<Line, string>(
                    delegate(Line x) { return x.ToString(); }
                )
            ).ToArray();
        }

        /// <summary>
        /// Gets the number of variables.
        /// </summary>
        /// <value>The number of variables.</value>
        public int VariableCount { get { return variables.Count; } }

        /// <summary>
        /// Sets a variable to a specified value.
        /// </summary>
        /// <param name="varName"></param>
        /// <param name="valueObj"></param>
        public void SetVariable(string varName, object valueObj)
        {
            // A null valueObj throws here, before anything is changed.
            string value = valueObj.ToString();
            VariableLine varLine;
            // Names are compared case-sensitively, so "Port" and "port" are separate variables.
            if (!variables.TryGetValue(varName, out varLine))
            {
                varLine = new VariableLine(varName, value);
                variables[varName] = varLine;
                // A new variable is appended at the end of the file, after any trailing comments.
                lines.Add(varLine);
                return;
            }

            // An existing variable keeps its place in the file. Only its value changes.
            varLine.Value = value;
        }

        /// <summary>
        /// Gets the string value of a variable.
        /// </summary>
        /// <param name="varName">The variable name.</param>
        /// <returns></returns>
        public string this[string varName]
        {
            get
            {
                VariableLine varLine;
                // A missing name returns null rather than throwing.
                if (variables.TryGetValue(varName, out varLine))
                    return variables[varName].Value;
                return null;
            }
        }

        /// <summary>
        /// Tries to gets the value for a variable.
        /// </summary>
        /// <param name="varName">Name of the variable.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public bool TryGetVariable(string varName, out string value)
        {
            VariableLine varLine;
            if (variables.TryGetValue(varName, out varLine))
            {
                value = varLine.Value;
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Tries to gets the value for a variable, and if found will call
        /// a specified action with this value.
        /// </summary>
        /// <param name="varName">Name of the variable.</param>
        /// <param name="action">The action.</param>
        public void TryGetVariable(string varName, Action<string> action)
        {
            string value;
            if (TryGetVariable(varName, out value))
                action.Invoke(value);
        }

        /// <summary>
        /// Tries to gets the value for a variable, and if found will call
        /// a specified action with this value.
        /// </summary>
        /// <param name="varName">Name of the variable.</param>
        /// <param name="action">The action.</param>
        public void TryGetVariable(string varName, Action<bool> action)
        {
            string value;
            bool val;
            // Only "true" or "false", in any case, reach the action. Anything else is ignored
            // without error.
            if (TryGetVariable(varName, out value) && bool.TryParse(value, out val))
                action.Invoke(val);
        }

        /// <summary>
        /// Tries to gets the value for a variable, and if found will call
        /// a specified action with this value.
        /// </summary>
        /// <param name="varName">Name of the variable.</param>
        /// <param name="action">The action.</param>
        public void TryGetVariable(string varName, Action<float> action)
        {
            string value;
            float val;
            // Parsing uses the current culture, so "1.5" may fail where the decimal separator is a
            // comma. If parsing fails, the action is simply not called.
            if (TryGetVariable(varName, out value) && float.TryParse(value, out val))
                action.Invoke(val);
        }

        // A line in the memory config file
        private abstract class Line
        {
            protected Line() { }
        }

        // A line in the memory config file that is preset
        private class TextLine : Line
        {
            public string Line { get; set; }
            public TextLine(string line) { this.Line = line; }
            public override string ToString()
            {
                return Line;
            }
        }

        // A line in the memory config file that holds a variable
        private class VariableLine : Line
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public VariableLine(string variableName, string value) { Name = variableName; Value = value; }
            public override string ToString()
            {
                return string.Format("{0} = {1}", Name, Value);
            }
        }
    }
}
