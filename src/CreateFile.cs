/*
 * CreateFile holds a file name and a target folder, and subclasses decide in Create what to write.
 * TxtFile builds its text in memory through AddContent and AddContentNewLine. Its Create then
 * writes the text to Path/Name.txt, replacing any existing file; the folder must already exist.
 */
using System;
using System.IO;

namespace MM433固件升级软件
{
    public abstract class CreateFile
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public CreateFile(string name, string path)
        {
            Name = name;
            Path = path;
        }
        public abstract void Create();
    }

    public class TxtFile : CreateFile
    {
        public string Content { get; private set; }
        public TxtFile(string name, string path, string content = "") : base(name, path)
        {
            Content = content;
        }
        public void AddContent(string newContent)
        {
            Content += newContent;
        }
        public void AddContentNewLine(string newContent)
        {
            // The line break goes before the new text, so calling this on empty Content leaves a
            // leading blank line.
            Content += Environment.NewLine + newContent;
        }
        public override void Create()
        {
            File.WriteAllText(System.IO.Path.Combine(Path, Name + ".txt"), Content);
        }
    }

}
