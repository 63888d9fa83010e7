/*
 * An XmlWriter that collects write calls into a tree of nodes, then renders the whole tree as
 * indented JSON into the supplied StringBuilder when WriteEndDocument is called. _ActiveNode
 * follows the current element or attribute: start calls push a new node and end calls return to
 * its parent, so calls must be balanced. Attributes become "@name" keys, and text becomes "#text",
 * unless the node has no attributes or children, in which case the node becomes a bare value.
 * Repeated sibling elements with the same name turn into an array. Encoders registered by name can
 * replace the default JSON string quoting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Dralenex.Select.Util
{
  public class XmlJsonWriter : XmlWriter
  {
    /// <summary>
    /// Must return a complete JSON value, quotes included, because its output is written straight
    /// after the key. For example, an encoder returning 5 emits a JSON number, while the default
    /// turns a into "a".
    /// </summary>
    public delegate string Encoder(string s);

    /// <summary>
    /// Created with a null Name, because the root's name is never written; the whole output is the
    /// root's value.
    /// </summary>
    private Node _Root;
    /// <summary>
    /// Null until the first WriteStartElement. Closing the root element sets it back to null.
    /// </summary>
    private Node _ActiveNode;
    private WriteState _WriteState;
    private TextWriter _Json;
    /// <summary>
    /// Keys are string arrays, which compare by reference, so GetEncoder scans the keys instead of
    /// looking one up directly.
    /// </summary>
    private Dictionary<string[], Encoder> _Encoders;

    public XmlJsonWriter(StringBuilder json)
    {
      _Json = new StringWriter(json);
      _Encoders = new Dictionary<string[], Encoder>();
    }

    /// <summary>
    /// Element paths are the local name, and attribute paths are "@" plus the name. Adding the same
    /// path twice does not throw, since each split creates a new array, and GetEncoder returns
    /// whichever matching key it meets first.
    /// </summary>
    public void AddEncoder(string path, Encoder encoder)
    {
      _Encoders.Add(path.Split('/'), encoder);
    }

    /// <summary>
    /// Only changes the reported state; nothing is written here, so JSON appears only through
    /// WriteEndDocument.
    /// </summary>
    public override void Close()
    {
      _WriteState = WriteState.Closed;
    }

    public override void Flush()
    {
    }

    /// <summary>
    /// Compares single-segment keys with the whole path. Once the scan reaches any key containing
    /// '/', it throws NotSupportedException, even if a later key would match.
    /// </summary>
    public Encoder GetEncoder(string path)
    {
      if (_Encoders.Count == 0)
      {
        return null;
      }
      else
      {
        foreach (string[] key in _Encoders.Keys)
        {
          if (key.Length == 1)
          {
            if (key[0] == path)
            {
              return _Encoders[key];
            }
          }
          else
          {
            throw new NotSupportedException();
          }
        }
      }

      return null;
    }
    
    public override string LookupPrefix(string ns)
    {
      throw new NotImplementedException();
    }

    public override void WriteBase64(byte[] buffer, int index, int count)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// CDATA goes into the same value buffer as ordinary text, so it is indistinguishable in the
    /// output.
    /// </summary>
    public override void WriteCData(string text)
    {
      _ActiveNode.Value.Append(text);
    }

    public override void WriteCharEntity(char ch)
    {
      throw new NotImplementedException();
    }

    public override void WriteChars(char[] buffer, int index, int count)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Comments are dropped and have no JSON form.
    /// </summary>
    public override void WriteComment(string text)
    {
    }

    public override void WriteDocType(string name, string pubid, string sysid, string subset)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Returns to the owning element, which lets later attributes or content attach to it.
    /// </summary>
    public override void WriteEndAttribute()
    {
      _ActiveNode = _ActiveNode.Parent;
      _WriteState = WriteState.Element;
    }

    /// <summary>
    /// Renders from the root at indent level 0 into the StringBuilder given to the constructor.
    /// </summary>
    public override void WriteEndDocument()
    {
      _Root.Write(_Json);
      _WriteState = WriteState.Start;
    }

    public override void WriteEndElement()
    {
      WriteFullEndElement();
    }

    public override void WriteEntityRef(string name)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Pops one level; when the closed element is the root, the parent is null, and the next start
    /// element begins a new root.
    /// </summary>
    public override void WriteFullEndElement()
    {
      _ActiveNode = _ActiveNode.Parent;

      _WriteState = WriteState.Content;
    }

    public override void WriteProcessingInstruction(string name, string text)
    {
      throw new NotImplementedException();
    }

    public override void WriteRaw(string data)
    {
      throw new NotImplementedException();
    }

    public override void WriteRaw(char[] buffer, int index, int count)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// The attribute becomes the active node, so the WriteString calls that follow fill the
    /// attribute's value rather than the element's text.
    /// </summary>
    public override void WriteStartAttribute(string prefix, string localName, string ns)
    {
      Node node = new Node(localName, _ActiveNode, GetEncoder("@" + localName));

      _ActiveNode.AddAttribute(node);
      _ActiveNode = node;

      _WriteState = WriteState.Attribute;
    }

    public override void WriteStartDocument(bool standalone)
    {
      _WriteState = WriteState.Prolog;
    }

    public override void WriteStartDocument()
    {
      WriteStartDocument(false);
    }

    public override void WriteStartElement(string prefix, string localName, string ns)
    {
      if (_ActiveNode == null)
      {
        // The root's local name is still used to look up its encoder, even though the name itself
        // is not output.
        _Root = new Node(null, null, GetEncoder(localName));
        _ActiveNode = _Root;
      }
      else
      {
        Node node = new Node(localName, _ActiveNode, GetEncoder(localName));

        _ActiveNode.AddChild(node);
        _ActiveNode = node;
      }

      _WriteState = WriteState.Element;
    }

    public override WriteState WriteState
    {
      get { return _WriteState; }
    }

    /// <summary>
    /// Text is appended; several calls on one node concatenate into a single value.
    /// </summary>
    public override void WriteString(string text)
    {
      _ActiveNode.Value.Append(text);
    }

    public override void WriteSurrogateCharEntity(char lowChar, char highChar)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Whitespace is kept, so indentation written by the caller ends up inside the value or
    /// "#text".
    /// </summary>
    public override void WriteWhitespace(string ws)
    {
      _ActiveNode.Value.Append(ws);
    }

    private class Node
    {
      public string Name;
      public List<Node> Attributes;
      /// <summary>
      /// Children are grouped under their element name, so all same-named siblings share one list,
      /// whatever order they are written in.
      /// </summary>
      public Dictionary<string, List<Node>> Children;
      public Node Parent;
      public StringBuilder Value;
      public Encoder Encode;

      public Node(string name, Node parent, Encoder encoder)
      {
        Name = name;
        Attributes = new List<Node>();
        Children = new Dictionary<string, List<Node>>();
        Parent = parent;
        Value = new StringBuilder();
        // Falls back to this node's own EncodeString when no encoder was registered.
        Encode = encoder ?? EncodeString;
      }

      public void AddAttribute(Node node)
      {
        Attributes.Add(node);
      }

      public void AddChild(Node node)
      {
        if (!Children.ContainsKey(node.Name))
        {
          Children.Add(node.Name, new List<Node>());
        }

        Children[node.Name].Add(node);
      }

      public string EncodeString(string s)
      {
        StringBuilder str = new StringBuilder();

        str.Append('"');

        foreach (char c in s)
        {
          switch (c)
          {
            case '\t':
              str.Append("\\t");
              break;
            case '\r':
              str.Append("\\r");
              break;
            case '\n':
              str.Append("\\n");
              break;
            case '"':
              str.Append("\\" + c);
              break;
            case '\\':
              str.Append("\\" + c);
              break;
            default:
              if (c >= ' ' && c < 128)
              {
                str.Append(c);
              }
              else
              {
                str.Append("\\u" + ((int)c).ToString("X4"));
              }
              break;
          }
        }

        str.Append('"');

        return str.ToString();
      }

      /// <summary>
      /// Two spaces per indent level.
      /// </summary>
      public void NewLine(TextWriter json, int indent)
      {
        json.WriteLine();
        json.Write(new string(' ', indent * 2));
      }

      public void Write(TextWriter json)
      {
        int indent = 0;
        Write(json, ref indent);
      }

      public void Write(TextWriter json, ref int indent)
      {
        // A node with no attributes and no children is written as a bare encoded value. An empty
        // element therefore gives "" under the default encoder, not {}.
        if (Attributes.Count == 0 && Children.Count == 0 && Value != null)
        {
          json.Write(Encode(Value.ToString()));
        }
        else
        {
          json.Write("{");

          indent++;
          int children = 0;

          foreach (Node node in Attributes)
          {
            // The separator comes before the newline, so every line except the last in an object
            // ends in ", ".
            if (children > 0) 
              json.Write(", ");

            NewLine(json, indent);
            // An attribute with an empty value is written as null rather than "".
            json.Write("\"@" + node.Name + "\": " + (node.Value.Length > 0 ? node.Encode(node.Value.ToString()) : "null"));
            children++;
          }

          // Text that sits beside attributes or children goes under "#text"; empty text is
          // skipped.
          if (Value.Length > 0)
          {
            if (children > 0) 
              json.Write(", ");
            
            NewLine(json, indent);
            json.Write("\"#text\": " + Encode(Value.ToString()));
            children++;
          }

          if (Children.Count > 0)
          {
            foreach (string key in Children.Keys)
            {
              if (children > 0) 
                json.Write(", ");
              
              NewLine(json, indent);
              json.Write("\"" + key + "\": ");
              List<Node> nodes = Children[key];
              
              // Exactly one child with a name gives a direct value, and two or more give an array.
              // For example, <r><x>a</x></r> yields {"x": "a"}, while two x children yield {"x":
              // ["a", "b"]}.
              if (nodes.Count == 1)
              {
                nodes[0].Write(json, ref indent);
              }
              else
              {
                json.Write("[");
                for (int i = 0; i < nodes.Count; i++)
                {
                  if (i > 0) 
                    json.Write(", ");

                  nodes[i].Write(json, ref indent);
                }
                json.Write("]");
              }

              children++;
            }
          }

          indent--;
          // The closing brace goes on its own line, at the indent of the enclosing level.
          NewLine(json, indent);

          json.Write("}");
        }
      }
    }
  }
}
