// Stand-in for the project's hidden-string table Text._nnn: each entry is its number, as text.
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public static class Text
    {
        public static readonly string _144 = "144", _145 = "145", _148 = "148", _160 = "160",
            _161 = "161", _164 = "164", _252 = "252", _320 = "320";
    }
}
