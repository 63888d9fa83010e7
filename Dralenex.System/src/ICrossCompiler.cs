using System.Collections.Generic;

namespace Dralenex.System
{
    public interface ICrossCompiler
    {
		string Add (string expression1, string expression2);

		string And (string expression1, string expression2);

		string Compare (string expression1, string expression2, string @operator);

		string Divide (string expression1, string expression2);

		string Equals (string expression1, string expression2);

		string List (List <string> list, ScriptType scriptType);

		string Multiply (string expression1, string expression2);

		string Negate (string expression);

		string Not (string expression);

		string Or (string expression1, string expression2);

		string Parameter (int index);

		string Subtract (string expression1, string expression2);

		string Value (ScriptValue value);

		string When (string expression, string whenExpression);
    }
}
