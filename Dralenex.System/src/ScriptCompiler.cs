/*
 * Turns a parsed script rule tree into a flat postfix instruction list, then folds the parts of
 * that list built only from constants before returning it. Compile walks the tree through the
 * __Compile overloads. These share a label counter by reference, so every jump label in one
 * compile is distinct. Optimize then feeds each instruction in order to a set of small
 * state-machine matchers. When one of them recognizes a span of constant operands,
 * ScriptInterpreter evaluates the span and its single result replaces it, and passes repeat until
 * a pass folds nothing. A non-null user marks a restricted compile that rejects Apply, Eval,
 * settings and non-public functions and emits the User identifier opcodes. ConfigurationValidator
 * is a small base type that holds a ValidateAllObjects flag and has a virtual Validate that
 * returns null.
 */
using System;
using System.Data;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Web;
using System.Security.Cryptography;
using System.Web.UI;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Microsoft.VisualBasic;
using System.Configuration;
using Dralenex.System;

namespace Dralenex.System
{
  /// <summary>
  /// Base for validators. The flag chosen at construction is exposed read-only through
  /// ValidateAllObjects, and the parameterless constructor leaves it false.
  /// </summary>
  public class ConfigurationValidator
  {
    bool _ValidateAllObjects;

    public ConfigurationValidator()
    {
      _ValidateAllObjects = false;
    }

    public ConfigurationValidator(bool validateAllObjects)
    {
      _ValidateAllObjects = validateAllObjects;
    }
    
    /// <summary>
    /// The base implementation reports nothing by returning null. Because it is virtual and
    /// internal, it can be overridden only within this assembly.
    /// </summary>
    virtual internal string Validate(Configuration configuration, ConfiguredObject configuredObject)
    {
      return null;
    }
    
    public bool ValidateAllObjects
    {
      get { return _ValidateAllObjects; }
    }
  }
} 

namespace Dralenex.System._Script
{  
  // --------------------------------------------------
  // The script compiler and optimizer.
  // --------------------------------------------------
  static class ScriptCompiler
  {
    /// <summary>
    /// Entry point for a whole rule list. Optimize runs with its defaults: no configuration, so
    /// settings and configuration-dependent functions stay unfolded, and memoized or
    /// nondeterministic functions stay as calls.
    /// </summary>
    public static List<object> Compile(Rules.List list, User user)
    {
      var nextLabel = 0;
      // The counter starts at zero for each compile, so label numbers are unique only within the
      // returned list.
      var instructions = __Compile(list, user, ref nextLabel);
      try
      {
        // Folding runs the interpreter on constant spans at compile time. A ScriptException raised
        // while evaluating them is handed to Rethrow<InvalidScriptException> here.
        Optimize(instructions);
      }
      catch (ScriptException e)
      {
        e.Rethrow<InvalidScriptException>();
      }
      return instructions;
    }

    static List<object> __Compile(Rules.Rule rule, User user, ref int nextLabel)
    {
      return __Compile(rule.ScriptRule, user, ref nextLabel);
    }

    /// <summary>
    /// The cast assumes the node is a ScriptRule; a node of any other type makes it throw
    /// InvalidCastException.
    /// </summary>
    static List<object> __Compile(ScriptNode scriptNode, User user, ref int nextLabel)
    {
      return __Compile((ScriptRule)scriptNode, user, ref nextLabel);
    }

    /// <summary>
    /// Emits postfix code. Operands are compiled before the opcode that consumes them, and an
    /// opcode that needs an operand (a label, a name, a count or a function) is followed by it as
    /// the next list item. A rule type the switch does not handle yields an empty list.
    /// </summary>
    static List<object> __Compile(ScriptRule rule, User user, ref int nextLabel)
    {
      var instructions = new List<object>();
      switch (rule.Type)
      {
        case "<List>":
          {
            var list = new Rules.List(rule);
            var subInstructions = new List<object>();
            // A list compiles to ListBegin, the code of each element in order, ListEnd, and then a
            // ScriptType tag. ListOptimizer and the interpreter rely on that tag always following
            // ListEnd.
            subInstructions.Add(Op.ListBegin);
            foreach (Rules.ListElement element in list.Elements)
              subInstructions.AddRange(__Compile(element, user, ref nextLabel));
            subInstructions.Add(Op.ListEnd);
            // An explicit type specification is converted to ScriptType. If the conversion raises
            // a ScriptException, it is passed to Rethrow<InvalidScriptException>; without a
            // specification the generic List type is used.
            if (list.TypeSpecification != null)
            {
              try
              {
                subInstructions.Add((ScriptType)list.TypeSpecification);
              }
              catch (ScriptException e)
              {
                e.Rethrow<InvalidScriptException>();
              }
            }
            else
              subInstructions.Add(ScriptType.List);
            // A named list is not emitted inline. The whole begin, elements, end and type run is
            // wrapped in a Lambda with that name and added as one ScriptValue, which the
            // optimizers then treat as a single constant.
            if (list.Identifier != null)
              instructions.Add(new ScriptValue(new Lambda(list.Identifier, subInstructions)));
            else
              instructions.AddRange(subInstructions);
            break;
          }
        case "<ListElement>":
          {
            var element = new Rules.ListElement(rule);
            // Child counts 1 and 3 emit the expression, followed by the second expression and
            // Op.When when one is present. Any other count wraps the expression between a
            // JumpIfNotEmpty and its matching Label.
            if (element.ChildCount == 1 || element.ChildCount == 3)
            {
              instructions.AddRange(__Compile(element.Expression, user, ref nextLabel));
              if (element.WhenExpression != null)
              {
                instructions.AddRange(__Compile(element.WhenExpression, user, ref nextLabel));
                instructions.Add(Op.When);
              }
            }
            else
            {
              // The label is taken before the inner expression compiles, so nested constructs get
              // higher numbers. With nextLabel at 4 this emits JumpIfNotEmpty, 4, the expression
              // code, Label, 4, and labels inside the expression start at 5.
              var label = nextLabel++;
              instructions.Add(Op.JumpIfNotEmpty);
              instructions.Add(label);
              instructions.AddRange(__Compile(element.Expression, user, ref nextLabel));
              instructions.Add(Op.Label);
              instructions.Add(label);
            }
            break;
          }
        case "<Apply>":
          {
            // Any non-null user makes the compile restricted. In that mode Apply, Eval and
            // settings are rejected with InvalidScriptException.
            if (user != null)
              throw new InvalidScriptException("Apply is not public.");
            var apply = new Rules.Apply(rule);
            if (apply.Expression == null)
            {
              // Without a combined expression, the applicant and applicand are added as whole
              // nested instruction lists, one item each, instead of being spliced in with
              // AddRange.
              instructions.Add(Op.Apply);
              instructions.Add(__Compile(apply.Applicant, user, ref nextLabel));
              instructions.Add(__Compile(apply.Applicand, user, ref nextLabel));
            }
            else
              instructions.AddRange(__Compile(apply.Expression, user, ref nextLabel));
            break;
          }
        case "<Eval>":
          {
            if (user != null)
              throw new InvalidScriptException("Eval is not public.");
            var expression = new Rules.Expression(rule);
            instructions.AddRange(__Compile(expression.LastExpression, user, ref nextLabel));
            instructions.Add(Op.Eval);
            break;
          }
        case "<Not>":
        case "<Negate>":
          {
            var expression = new Rules.Expression(rule);
            instructions.AddRange(__Compile(expression.LastExpression, user, ref nextLabel));
            // Only the operator token picks the opcode. A first child of any other type leaves
            // just the operand's code.
            switch (expression.FirstChild.Type)
            {
              case "not":
                instructions.Add(Op.Not);
                break;
              case "-":
                instructions.Add(Op.Negate);
                break;
            }
            break;
          }
        case "<And>":
          {
            // And short-circuits. The label is reserved first, the left operand's code is followed
            // by JumpIfFalse to that label, and the Label marker after Op.And is the target. For a
            // and b with nextLabel 0 this gives a, JumpIfFalse, 0, b, And, Label, 0.
            var label = nextLabel++;
            var expression = new Rules.Expression(rule);
            instructions.AddRange(__Compile(expression.FirstExpression, user, ref nextLabel));
            instructions.Add(Op.JumpIfFalse);
            instructions.Add(label);
            instructions.AddRange(__Compile(expression.LastExpression, user, ref nextLabel));
            instructions.Add(Op.And);
            instructions.Add(Op.Label);
            instructions.Add(label);
            break;
          }
        case "<Or>":
          {
            // Same layout as And, except that JumpIfTrue skips the right operand.
            var label = nextLabel++;
            var expression = new Rules.Expression(rule);
            instructions.AddRange(__Compile(expression.FirstExpression, user, ref nextLabel));
            instructions.Add(Op.JumpIfTrue);
            instructions.Add(label);
            instructions.AddRange(__Compile(expression.LastExpression, user, ref nextLabel));
            instructions.Add(Op.Or);
            instructions.Add(Op.Label);
            instructions.Add(label);
            break;
          }
        case "<Sequence>":
        case "<AddSub>":
        case "<MulDiv>":
          {
            var expression = new Rules.Expression(rule);
            instructions.AddRange(__Compile(expression.FirstExpression, user, ref nextLabel));
            instructions.AddRange(__Compile(expression.LastExpression, user, ref nextLabel));
            // An operator token not listed here adds no opcode, leaving the two operand sequences
            // on their own.
            switch (expression.SecondChild.Type)
            {
              case "..":
                instructions.Add(Op.Sequence);
                break;
              case "+":
                instructions.Add(Op.Add);
                break;
              case "-":
                instructions.Add(Op.Subtract);
                break;
              case "*":
                instructions.Add(Op.Multiply);
                break;
              case "/":
                instructions.Add(Op.Divide);
                break;
            }
            break;
          }
        case "<Compare>":
          {
            var expression = new Rules.Expression(rule);
            instructions.AddRange(__Compile(expression.FirstExpression, user, ref nextLabel));
            instructions.AddRange(__Compile(expression.LastExpression, user, ref nextLabel));
            // Equality has its own opcode. Every other comparison shares Op.Compare followed by
            // the operator token as a string operand, and CompareOpOptimizer depends on that
            // order.
            if (expression.SecondChild.Type == "=")
              instructions.Add(Op.Equals);
            else
            {
              instructions.Add(Op.Compare);
              instructions.Add(expression.SecondChild.Type);
            }
            break;
          }
        case "<Value>":
          {
            var expression = new Rules.Expression(rule);
            // The child count selects the shape: 1 is a literal, nested list or identifier; 2 is a
            // prefix token before an identifier; 3 is parentheses or square brackets; 4 is a
            // function call.
            switch (expression.ChildCount)
            {
              case 1:
                switch (expression.FirstChild.Type)
                {
                  case "String":
                    // Drops the first and last characters of the token and turns each doubled
                    // apostrophe into one, so 'it''s' becomes it's.
                    instructions.Add(new ScriptValue(((ScriptTerminal)expression.FirstChild).Definition.Substring(1, ((ScriptTerminal)expression.FirstChild).Definition.Length - 2).Replace("''", "'")));
                    break;
                  case "Number":
                    instructions.Add(new ScriptValue(((ScriptTerminal)expression.FirstChild).Definition).ToNumber());
                    break;
                  case "Date":
                    // The date token also loses its first and last characters before ToDate
                    // converts the text.
                    instructions.Add(new ScriptValue(((ScriptTerminal)expression.FirstChild).Definition.Substring(1, ((ScriptTerminal)expression.FirstChild).Definition.Length - 2)).ToDate());
                    break;
                  case "true":
                    instructions.Add(ScriptValue.True);
                    break;
                  case "false":
                    instructions.Add(ScriptValue.False);
                    break;
                  case "null":
                    instructions.Add(ScriptValue.Null);
                    break;
                  case "<List>":
                    instructions.AddRange(__Compile(expression.FirstChild, user, ref nextLabel));
                    break;
                  case "Identifier":
                    // __ParseIdentifier returns the text unchanged unless it starts with a double
                    // quote. Equality with the raw token therefore means the identifier was
                    // written unquoted.
                    var identifier = __ParseIdentifier(((ScriptTerminal)expression.FirstChild).Definition);
                    if (identifier == ((ScriptTerminal)expression.FirstChild).Definition) // Not quoted.
                    {
                      // Only unquoted names get the settings and dotted-name handling. The prefix
                      // test ignores case, and the setting name is everything after the first dot,
                      // so Settings.Mail.Host yields Mail.Host.
                      if (identifier.StartsWith("Settings.", StringComparison.OrdinalIgnoreCase))
                      {
                        if (user != null)
                          throw new InvalidScriptException("Settings are not public.");
                        instructions.Add(Op.Setting);
                        instructions.Add(identifier.Substring(identifier.IndexOf('.') + 1));
                      }
                      else
                      {
                        // Any other dotted unquoted name becomes a ReservedIdentifier operand. It
                        // is emitted the same way for restricted and unrestricted compiles.
                        if (identifier.IndexOf('.') != -1)
                        {
                          instructions.Add(Op.ReservedIdentifier);
                          instructions.Add(new ReservedIdentifier(identifier));
                        }
                        else
                        {
                          // Plain names choose between the user and the unrestricted identifier
                          // opcode by whether a user was given.
                          if (user != null)
                            instructions.Add(Op.UserIdentifier);
                          else
                            instructions.Add(Op.Identifier);
                          instructions.Add(identifier);
                        }
                      }
                    }
                    else
                    {
                      // A quoted name is always an ordinary identifier, even when its text starts
                      // with Settings. or contains dots. Quoting therefore opts out of both
                      // special cases above.
                      if (user != null)
                        instructions.Add(Op.UserIdentifier);
                      else
                        instructions.Add(Op.Identifier);
                      instructions.Add(identifier);
                    }
                    break;
                }
                break;
              case 2:
                {
                  var identifier = __ParseIdentifier(((ScriptTerminal)expression.SecondChild).Definition);
                  if (identifier == ((ScriptTerminal)expression.SecondChild).Definition) // Not quoted.
                    if (identifier.StartsWith("Settings.", StringComparison.OrdinalIgnoreCase))
                    {
                      if (user != null)
                        throw new InvalidScriptException("Settings are not public.");
                      // A first token of exactly % selects the Quoted variant, and any other token
                      // selects the DoubleQuoted one. The same choice repeats below for reserved
                      // and plain identifiers.
                      instructions.Add(((ScriptTerminal)expression.FirstChild).Definition == "%" ? Op.QuotedSetting : Op.DoubleQuotedSetting);
                      instructions.Add(identifier.Substring(identifier.IndexOf('.') + 1));
                    }
                    else
                      if (identifier.IndexOf('.') != -1)
                      {
                        instructions.Add(((ScriptTerminal)expression.FirstChild).Definition == "%" ? Op.QuotedReservedIdentifier : Op.DoubleQuotedReservedIdentifier);
                        instructions.Add(new ReservedIdentifier(identifier));
                      }
                      else
                      {
                        if (user != null)
                          instructions.Add(((ScriptTerminal)expression.FirstChild).Definition == "%" ? Op.UserQuotedIdentifier : Op.UserDoubleQuotedIdentifier);
                        else
                          instructions.Add(((ScriptTerminal)expression.FirstChild).Definition == "%" ? Op.QuotedIdentifier : Op.DoubleQuotedIdentifier);
                        instructions.Add(identifier);
                      }
                  else
                  {
                    if (user != null)
                      instructions.Add(((ScriptTerminal)expression.FirstChild).Definition == "%" ? Op.UserQuotedIdentifier : Op.UserDoubleQuotedIdentifier);
                    else
                      instructions.Add(((ScriptTerminal)expression.FirstChild).Definition == "%" ? Op.QuotedIdentifier : Op.DoubleQuotedIdentifier);
                    instructions.Add(identifier);
                  }
                  break;
                }
              case 3:
                {
                  switch (expression.FirstChild.Type)
                  {
                    case "(":
                      // Parentheses only group: the inner expression is compiled in place with no
                      // extra opcode.
                      instructions.AddRange(__Compile(expression.SecondExpression, user, ref nextLabel));
                      break;
                    case "[":
                      {
                        // Square brackets compile their parameters into a list (ListBegin, values,
                        // ListEnd, List type). That list is then passed as the single argument to
                        // the function returned by GetExecuteUrlFunction(user).
                        var parameters = new Rules.Parameters(expression.SecondChild);
                        instructions.Add(Op.ListBegin);
                        foreach (Rules.Expression parameter in parameters)
                          instructions.AddRange(__Compile(parameter, user, ref nextLabel));
                        instructions.Add(Op.ListEnd);
                        instructions.Add(ScriptType.List);
                        instructions.Add(Op.Function);
                        instructions.Add(1);
                        instructions.Add(ScriptFunction.GetExecuteUrlFunction(user));
                        break;
                      }
                  }
                  break;
                }
              case 4:
                {
                  // Names without a dot are looked up under the List. prefix, so count is looked
                  // up as List.count.
                  var identifier = ((ScriptTerminal)expression.FirstChild).Definition;
                  if (identifier.IndexOf('.') == -1)
                    identifier = "List." + identifier;
                  var function = ScriptFunction.GetFunction(identifier);
                  if (function == null)
                    throw new InvalidScriptException("The '" + identifier + "' function is not defined.");
                  if (function.NonPublic && user != null)
                    throw new InvalidScriptException("The '" + identifier + "' function is not public.");
                  var parameters = new Rules.Parameters(expression.ThirdChild);
                  var parameterCount = parameters.Count;
                  // Missing trailing arguments are padded with null values, so the call always
                  // passes the declared count. A three-parameter function called with one argument
                  // emits arg, Null, Null, Function, 3, function.
                  if (parameterCount <= function.ParameterCount)
                  {
                    foreach (Rules.Expression parameter in parameters)
                      instructions.AddRange(__Compile(parameter, user, ref nextLabel));
                    for (int i = parameterCount; i < function.ParameterCount; i++)
                      instructions.Add(ScriptValue.Null);
                    parameterCount = function.ParameterCount;
                  }
                  else
                    if (function.VariableParameterCount)
                      foreach (Rules.Expression parameter in parameters)
                        instructions.AddRange(__Compile(parameter, user, ref nextLabel));
                    else
                      if (function.ParameterCount == 0)
                        throw new InvalidScriptException("The '" + identifier + "' function does not accept parameters.");
                      else
                      {
                        // A fixed-count function given too many arguments gets the surplus folded
                        // into a list that becomes its last parameter. With ParameterCount 2 and
                        // arguments a, b, c, d, the list opens before b, giving a, ListBegin, b,
                        // c, d, ListEnd, List type, and a call with count 2.
                        var parameterIndex = 1;
                        foreach (Rules.Expression parameter in parameters)
                        {
                          if (parameterIndex == function.ParameterCount)
                            instructions.Add(Op.ListBegin);
                          instructions.AddRange(__Compile(parameter, user, ref nextLabel));
                          parameterIndex++;
                        }
                        instructions.Add(Op.ListEnd);
                        instructions.Add(ScriptType.List);
                        parameterCount = function.ParameterCount;
                      }
                  // The count operand is the declared count in every case except a variable-count
                  // function given more arguments, where it is the number actually passed.
                  // FunctionOptimizer compares this count with the constants it sees.
                  instructions.Add(Op.Function);
                  instructions.Add(parameterCount);
                  instructions.Add(function);
                  break;
                }
            }
            break;
          }
      }
      return instructions;
    }

    /// <summary>
    /// Base of the pattern matchers used by Optimize. Each one is a state machine fed one
    /// instruction at a time along with its index. Process returns true when the instruction
    /// completes a span, starting at StartInstruction, that can be computed now; State 0 means
    /// idle.
    /// </summary>
    class Optimizer
    {
      /// <summary>
      /// Set by Optimize when a configuration is supplied. Matchers whose fold needs configuration
      /// data test this flag.
      /// </summary>
      public bool ConfigurationNotNull;
      public int StartInstruction;
      public int State;

      /// <summary>
      /// Once State reaches this value, Optimize sends the following instructions only to this
      /// matcher until it matches or falls back. The base value means the matcher never captures.
      /// </summary>
      public virtual int CaptureState
      {
        get { return int.MaxValue; }
      }

      public virtual bool Process(object instruction, int startInstruction)
      {
        return false;
      }

      /// <summary>
      /// Returning to state 0 and replaying the current instruction lets that instruction start a
      /// new match, so a failed partial match does not lose a possible start. The replay is skipped
      /// when the matcher was already idle, which stops Reset and Process from calling each other
      /// without end.
      /// </summary>
      public virtual void Reset(object instruction, int startInstruction)
      {
        var currentState = State;
        State = 0;
        if (currentState != 0)
          Process(instruction, startInstruction);
      }
    }
 
    /// <summary>
    /// Matches ListBegin, any number of ScriptValues, ListEnd and the type tag, so a list built
    /// only of constants folds to one value. An inner ListBegin seen in state 1 restarts the match
    /// there. The innermost constant list therefore folds first, and its outer list can fold on a
    /// later pass.
    /// </summary>
    class ListOptimizer : Optimizer
    {
      public override int CaptureState
      {
        get { return 2; }
      }

      public override bool Process(object instruction, int startInstruction)
      {
        switch (State)
        {
          case 0:
            {
              StartInstruction = startInstruction;
              if (instruction is Op && (Op)instruction == Op.ListBegin)
                State = 1;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 1:
            {
              if (instruction is ScriptValue)
                State = 1;
              else
                if (instruction is Op && (Op)instruction == Op.ListEnd)
                  State = 2;
                else
                  Reset(instruction, startInstruction);
              break;
            }

          case 2:
            {
              if (instruction is ScriptType)
                return true;
              // Every ListEnd the compiler writes is followed by a type, so any other instruction
              // here means the stream is malformed.
              throw new InvalidOperationException();
            }
        }
        return false;
      }
    }

    /// <summary>
    /// Matches a constant followed by Negate or Not. It never captures because it keeps the base
    /// CaptureState, and a second constant in state 1 goes through Reset and becomes the new start.
    /// </summary>
    class UnaryOpOptimizer : Optimizer
    {
      public override bool Process(object instruction, int startInstruction)
      {
        switch (State)
        {
          case 0:
            {
              StartInstruction = startInstruction;
              if (instruction is ScriptValue)
                State = 1;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 1:
            {
              if (instruction is Op)
                if ((Op)instruction == Op.Negate || (Op)instruction == Op.Not)
                  return true;
              Reset(instruction, startInstruction);
              break;
            }
        }
        return false;
      }
    }

    /// <summary>
    /// Matches two constants followed by a binary opcode, including When. Extra constants slide the
    /// window: for v1, v2, v3, Add the start moves from v1 to v2, so only v2, v3, Add is folded.
    /// </summary>
    class BinaryOpOptimizer : Optimizer
    {
      public override bool Process(object instruction, int startInstruction)
      {
        switch (State)
        {
          case 0:
            {
              StartInstruction = startInstruction;
              if (instruction is ScriptValue)
                State = 1;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 1:
            {
              if (instruction is ScriptValue)
                State = 2;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 2:
            {
              if (instruction is Op)
                if ((Op)instruction == Op.And
                || (Op)instruction == Op.Add
                || (Op)instruction == Op.Divide
                || (Op)instruction == Op.Equals
                || (Op)instruction == Op.Multiply
                || (Op)instruction == Op.Or
                || (Op)instruction == Op.Subtract
                || (Op)instruction == Op.When)
                  return true;
              if (instruction is ScriptValue)
                StartInstruction++;
              else
                Reset(instruction, startInstruction);
              break;
            }
        }
        return false;
      }
    }

    /// <summary>
    /// Uses the same sliding window as BinaryOpOptimizer but ends with Compare and its operator
    /// string. It captures after Compare so that the string operand reaches it and no other
    /// matcher.
    /// </summary>
    class CompareOpOptimizer : Optimizer
    {
      public override int CaptureState
      {
        get { return 3; }
      }

      public override bool Process(object instruction, int startInstruction)
      {
        switch (State)
        {
          case 0:
            {
              StartInstruction = startInstruction;
              if (instruction is ScriptValue)
                State = 1;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 1:
            {
              if (instruction is ScriptValue)
                State = 2;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 2:
            {
              if (instruction is Op && (Op)instruction == Op.Compare)
                State = 3;
              else
                if (instruction is ScriptValue)
                  StartInstruction++;
                else
                  Reset(instruction, startInstruction);
              break;
            }

          case 3:
            {
              // The compiler always writes the operator text right after Compare, so anything else
              // throws.
              if (instruction is string)
                return true;
              throw new InvalidOperationException();
            }
        }
        return false;
      }
    }

    /// <summary>
    /// Folds a setting lookup into its value, but only when a configuration was supplied. Without
    /// one it never leaves state 0.
    /// </summary>
    class SettingOptimizer : Optimizer
    {
      public override int CaptureState
      {
        get { return 1; }
      }

      public override bool Process(object instruction, int startInstruction)
      {
        switch (State)
        {
          case 0:
            {
              StartInstruction = startInstruction;
              if (ConfigurationNotNull && instruction is Op && ((Op)instruction == Op.Setting || (Op)instruction == Op.QuotedSetting || (Op)instruction == Op.DoubleQuotedSetting))
                State = 1;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 1:
            {
              if (instruction is string)
                return true;
              throw new InvalidOperationException();
            }
        }
        return false;
      }
    }

    /// <summary>
    /// Matches a run of constants directly before Op.Function, where the count operand equals the
    /// length of that run, followed by the ScriptFunction. A zero-argument call starts at Function
    /// itself. A run longer than the count is not matched: for v1, v2, Function, 1, f the counted 2
    /// differs from 1 and the matcher resets.
    /// </summary>
    class FunctionOptimizer : Optimizer
    {
      /// <summary>
      /// Copied from Optimize's options. When false, memoized or nondeterministic functions are
      /// left as calls.
      /// </summary>
      public bool OptimizeMemoizedFunctions;
      public bool OptimizeNondeterministicFunctions;
      public int ParameterCount;

      public override int CaptureState
      {
        get { return 2; }
      }

      public override bool Process(object instruction, int startInstruction)
      {
        switch (State)
        {
          case 0:
            {
              StartInstruction = startInstruction;
              if (instruction is ScriptValue)
              {
                State = 1;
                ParameterCount = 1;
              }
              else
                if (instruction is Op && (Op)instruction == Op.Function)
                  State = 2;
                else
                  Reset(instruction, startInstruction);
              break;
            }

          case 1:
            {
              if (instruction is ScriptValue)
              {
                State = 1;
                ParameterCount++;
              }
              else
                if (instruction is Op && (Op)instruction == Op.Function)
                  State = 2;
                else
                  Reset(instruction, startInstruction);
              break;
            }

          case 2:
            {
              if (instruction is int)
              {
                if ((int)instruction == ParameterCount)
                  State = 3;
                else
                  Reset(instruction, startInstruction);
              }
              else
                throw new InvalidOperationException();
              break;
            }

          case 3:
            {
              if (instruction is ScriptFunction)
              {
                var function = (ScriptFunction)instruction;
                // A call folds only if every requirement holds: a configuration is present when
                // the function takes one, the matching opt-in flag is set for memoized and
                // nondeterministic functions, and the function takes no context parameter.
                if (!function.ConfigurationParameter || ConfigurationNotNull)
                  if (!function.Memoized || OptimizeMemoizedFunctions)
                    if (!function.Nondeterministic || OptimizeNondeterministicFunctions)
                      if (!function.ContextParameter)
                        return true;
                Reset(instruction, startInstruction);
              }
              else
                throw new InvalidOperationException();
              break;
            }
        }
        return false;
      }

      public override void Reset(object instruction, int startInstruction)
      {
        // Clears the argument count before the base replay, so a new match counts from zero.
        ParameterCount = 0;
        base.Reset(instruction, startInstruction);
      }
    }

    /// <summary>
    /// Folds a jump on a constant. If the jump is taken (JumpIfTrue on true, JumpIfFalse on
    /// anything not true), states 7 to 9 skip ahead to the matching Label and the whole
    /// short-circuited span folds. If it is not taken, states 2 to 6 require the rest to follow the
    /// compiler's And/Or shape: label, constant, And or Or, Label, same label.
    /// </summary>
    class JumpIfTrueOrFalseOptimizer : Optimizer
    {
      public ScriptValue TestValue;
      public int Label;

      public override int CaptureState
      {
        // Only the taken-jump path reaches the capture state. While skipping, the span may hold
        // any instructions, and capture keeps them away from the other matchers.
        get { return 7; }
      }

      public override bool Process(object instruction, int startInstruction)
      {
        switch (State)
        {
          case 0:
            {
              StartInstruction = startInstruction;
              if (instruction is ScriptValue)
              {
                State = 1;
                TestValue = (ScriptValue)instruction;
              }
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 1:
            {
              if (instruction is Op && (Op)instruction == Op.JumpIfTrue)
              {
                // A null AsBool result counts as false, so a null test value takes JumpIfFalse and
                // falls through JumpIfTrue.
                if (TestValue.AsBool() ?? false)
                  State = 7;
                else
                  State = 2;
              }
              else
                if (instruction is Op && (Op)instruction == Op.JumpIfFalse)
                {
                  if (!(TestValue.AsBool() ?? false))
                    State = 7;
                  else
                    State = 2;
                }
                else
                  Reset(instruction, startInstruction);
              break;
            }

          case 2:
            {
              if (instruction is int)
              {
                State = 3;
                Label = (int)instruction;
              }
              else
                throw new InvalidOperationException();
              break;
            }

          case 3:
            {
              if (instruction is ScriptValue)
                State = 4;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 4:
            {
              if (instruction is Op && ((Op)instruction == Op.And || (Op)instruction == Op.Or))
                State = 5;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 5:
            {
              if (instruction is Op && (Op)instruction == Op.Label)
                State = 6;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 6:
            {
              if (instruction is int && (int)instruction == Label)
                return true;
              Reset(instruction, startInstruction);
              break;
            }

          case 7:
            {
              if (instruction is int)
              {
                State = 8;
                Label = (int)instruction;
              }
              else
                throw new InvalidOperationException();
              break;
            }

          case 8:
            {
              // Instructions between the jump and its target are passed over without checks. A
              // Label with a different number, such as a nested one, sends the scan back to this
              // state.
              if (instruction is Op && (Op)instruction == Op.Label)
                State = 9;
              break;
            }

          case 9:
            {
              if (instruction is int)
              {
                if ((int)instruction == Label)
                  return true;
                State = 8;
              }
              else
                throw new InvalidOperationException();
              break;
            }
        }
        return false;
      }
    }

    /// <summary>
    /// Matches a constant before JumpIfNotEmpty, then skips to the Label with the same number and
    /// folds the whole span, leaving the interpreter to decide the jump. It captures once the jump
    /// opcode is seen.
    /// </summary>
    class JumpIfNotEmptyOptimizer : Optimizer
    {
      public int Label;

      public override int CaptureState
      {
        get { return 2; }
      }

      public override bool Process(object instruction, int startInstruction)
      {
        switch (State)
        {
          case 0:
            {
              StartInstruction = startInstruction;
              if (instruction is ScriptValue)
                State = 1;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 1:
            {
              if (instruction is Op && (Op)instruction == Op.JumpIfNotEmpty)
                State = 2;
              else
                Reset(instruction, startInstruction);
              break;
            }

          case 2:
            {
              if (instruction is int)
              {
                State = 3;
                Label = (int)instruction;
              }
              else
                throw new InvalidOperationException();
              break;
            }

          case 3:
            {
              if (instruction is Op && (Op)instruction == Op.Label)
                State = 4;
              break;
            }

          case 4:
            {
              if (instruction is int)
              {
                if ((int)instruction == Label)
                  return true;
                State = 3;
              }
              else
                throw new InvalidOperationException();
              break;
            }
        }
        return false;
      }
    }

    /// <summary>
    /// Folds constant spans in place. Each pass scans from the start and folds at most one span,
    /// and passes repeat until a pass leaves the length unchanged. The configuration, when given,
    /// enables setting folds and is passed to the interpreter for evaluation.
    /// </summary>
    public static bool Optimize(List<object> instructions, bool optimizeMemoizedFunctions = false, bool optimizeNondeterministicFunctions = false, Configuration configuration = null)
    {
      var count = instructions.Count;
      int lastCount;
      do
      {
        lastCount = instructions.Count;
        // Matchers are created anew on each pass, so no partial state survives a rewrite of the
        // list.
        var optimizers = new List<Optimizer>();
        optimizers.Add(new ListOptimizer() { ConfigurationNotNull = configuration != null });
        optimizers.Add(new UnaryOpOptimizer() { ConfigurationNotNull = configuration != null });
        optimizers.Add(new BinaryOpOptimizer() { ConfigurationNotNull = configuration != null });
        optimizers.Add(new CompareOpOptimizer() { ConfigurationNotNull = configuration != null });
        optimizers.Add(new SettingOptimizer() { ConfigurationNotNull = configuration != null });
        optimizers.Add(new JumpIfTrueOrFalseOptimizer() { ConfigurationNotNull = configuration != null });
        optimizers.Add(new JumpIfNotEmptyOptimizer() { ConfigurationNotNull = configuration != null });
        optimizers.Add(new FunctionOptimizer() { ConfigurationNotNull = configuration != null, OptimizeMemoizedFunctions = optimizeMemoizedFunctions, OptimizeNondeterministicFunctions = optimizeNondeterministicFunctions });
        Optimizer optimizer = null;
        for (int index = 0; index < instructions.Count; index++)
        {
          var optimized = false;
          // With no capture, every matcher sees the instruction in list order. Once one captures,
          // only that matcher does, and the matchers after it in the list also miss the
          // instruction at which capture begins.
          foreach (Optimizer currentOptimizer in optimizers)
            if (optimizer == null || optimizer == currentOptimizer)
              if (currentOptimizer.Process(instructions[index], index))
              {
                // The span from StartInstruction to the current index is run by the interpreter in
                // a fresh context built on the given configuration. Its result replaces the last
                // instruction, and the others are set to null for removal. For 2, 3, Add at
                // indices 0 to 2, index 2 gets the evaluated result and indices 0 and 1 become
                // null.
                instructions[index] = ScriptInterpreter.Evaluate(instructions, currentOptimizer.StartInstruction, index, new ScriptContext(configuration, null), null);
                for (int i = currentOptimizer.StartInstruction; i < index; i++)
                  instructions[i] = null;
                optimized = true;
                break; // Exit the optimizer loop.
              }
              else
                if (currentOptimizer.State >= currentOptimizer.CaptureState)
                  optimizer = currentOptimizer;
                else
                  if (optimizer != null)
                  {
                    // A captured matcher that has fallen back below its capture state releases
                    // capture, and the break means no other matcher sees this instruction.
                    optimizer = null;
                    break;
                  }
          // Stopping after one fold keeps the indices of the other matchers valid. A fold can
          // expose new patterns, such as an outer constant list or an operation on the new value,
          // and the next pass finds them.
          if (optimized)
            break; // Exit the instruction loop.
        }
        // Every match spans at least two instructions and leaves one, so each fold shrinks the
        // list and the loop ends with the first pass that folds nothing.
        instructions.RemoveAll(i => i == null);
      }
      while (lastCount != instructions.Count);
      // Reports whether any pass folded anything.
      return count != instructions.Count;
    }

    /// <summary>
    /// Strips the surrounding double quotes and undoubles the inner ones, so "a""b" becomes a"b.
    /// Unquoted text is returned as it is.
    /// </summary>
    static string __ParseIdentifier(string identifier)
    {
      if (identifier.StartsWith("\"")) // Quoted identifier.
        identifier = identifier.Substring(1, identifier.Length - 2).Replace("\"\"", "\"");
      return identifier;
    }
  }
}
