/*
 * Describes one variable offered for templates. ToString returns DisplayName, so a list showing
 * the object directly shows that name.
 */
using System.Text.Json;

namespace TopoSuite.Models
{
    public class TemplateVariable
    {
        public override string ToString() => DisplayName;

        public string Category { get; set; } = "";
        public string Key { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Token { get; set; } = "";
        public string ColorHex { get; set; } = "";
    }
}
