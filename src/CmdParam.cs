/*
 * Holds a named parameter whose value is boxed as a bool, long, int, short, double or string, and
 * converts it on request to double, long, int, short or string. Each accessor checks the stored
 * runtime type, casts the matching numeric types, parses a string, and otherwise unboxes directly,
 * which throws InvalidCastException for a type it does not expect, such as a bool read through any
 * numeric accessor.
 */
using System;

namespace Qualevex.Utilities
{
	public class CmdParam
	{
		string _name;
		/// <summary>
		/// Boxed value; its runtime type is what ValueType reports and what every accessor branches
		/// on.
		/// </summary>
		object _val;
		public CmdParam(string name, bool val)
		{
			_name = name;
			_val = val;
		}
		public CmdParam(string name, Int64 val)
		{
			_name = name;
			_val = val;
		}
		
		public CmdParam(string name, Int32 val)
		{
			_name = name;
			_val = val;
		}
		public CmdParam(string name, Int16 val)
		{
			_name = name;
			_val = val;
		}
		
		public CmdParam(string name, double val)
		{
			_name = name;
			_val = val;
		}

		public CmdParam(string name, string val)
		{
			_name = name;
			_val = val;
		}
		
		public object Value
		{
			get
			{
				return _val;
			}
		}
		
		public double Real
		{
			get
			{
				Type tp = _val.GetType();
				if (tp == typeof(Int64))
                {
					return (Int64)_val;
                }
				else if (tp == typeof(Int32))
                { 
					return (Int32)_val;
                }
				else if (tp == typeof(Int16))
                {
					return (Int16)_val;
                }
				else if (tp == typeof(string))
                {
					// Parsing uses the current culture, and a string that is not a number throws
					// FormatException.
					return double.Parse(_val as string);
                }
				else return (double)_val;
			}
			
		}
		
		public Int64 Long
		{
			get
			{
				Type tp = _val.GetType();
				// A double is truncated toward zero, so 3.9 gives 3 and -3.9 gives -3.
				if (tp == typeof(double))
					return (Int64)(double)_val;
				else if (tp == typeof(Int32))
					return (Int32)_val;
				else if (tp == typeof(Int16))
					return (Int16)_val;
				else if (tp == typeof(string))
					return Int64.Parse(_val as string);
				else return (Int64)_val;
			}
			
		}
		
		public Int32 Int
		{
			get
			{
				Type tp = _val.GetType();
				if (tp == typeof(double))
					return (Int32)(double)_val;
				else if (tp == typeof(Int64))
					return (Int32)(Int64)_val;

				else if (tp == typeof(Int16))
					return (Int16)_val;
				else if (tp == typeof(string))
					return Int32.Parse(_val as string);
				else return (Int32)_val;
			}
			
		}
		
		public Int16 Short
		{
			get
			{
				Type tp = _val.GetType();
				if (tp == typeof(double))
					return (Int16)(double)_val;
				else if (tp == typeof(Int64))
					return (Int16)(Int64)_val;

				else if (tp == typeof(Int32))
					return (Int16)(Int32)_val;
				else if (tp == typeof(string))
					return Int16.Parse(_val as string);
				else return (Int16)_val;
			}
			
		}
		
		public string Str
		{
			get
			{
				Type tp = _val.GetType();
				if (tp == typeof(string))
					return _val as string;
				else return ""+_val;
			}
			
		}
		
		public Type ValueType
		{
			get
			{
				return _val.GetType();
			}
		}
		
		
	}
}
