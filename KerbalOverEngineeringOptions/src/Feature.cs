/*
 * Holds one catalog entry as an immutable record, with Key joining group and name into the dotted
 * id that settings, config checks and log lines use.
 */
namespace KerbalOverEngineering.Options
{
    public sealed class Feature
    {
        public readonly string Group, Name, Requirement, Parent;
        public readonly bool DefaultEnabled;
        /// <summary>
        /// Group "A" and Name "B" give "A.B".
        /// </summary>
        public string Key {
            get { return Group + "." + Name; }
        }
        public Feature(string group, string name, string requirement, string parent, bool defaultEnabled = true) {
            Group = group;
            Name = name;
            Requirement = requirement;
            Parent = parent;
            DefaultEnabled = defaultEnabled;
        }
    }
}
