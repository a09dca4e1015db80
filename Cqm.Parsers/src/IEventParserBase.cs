/*
 * Parsers map one XML element to an EventRef; the generic form redeclares Parse to return T.
 */
using Cqm.Models.Qrda;
using System.Xml.Linq;

namespace Cqm.Parsers;

public interface IEventParserBase
{
    EventRef Parse(XElement element);
}

public interface IEventParserBase<out T> : IEventParserBase
{
    new T Parse(XElement element);
}
