/*
 * Static helpers used across the program. They cover byte-counted slicing and padding of strings
 * under an encoding that falls back to OsSettings.Encoding, plus checks for membership, emptiness
 * and truthy values, joining, in-place syncing of one list to another, loose type conversion, XML
 * reformatting, and DataContract XML and JSON serialization. Every Serialize and Deserialize
 * overload ends in one stream-based pair that runs the given function on a MemoryStream and wraps
 * failures in OsException. The retry helpers loop a check against a caller limit and a global cap
 * from InfinityLoopException.InfinityLoopCount, and the sleeping variants reuse the plain ones
 * with a delay folded into the action.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Reflection;

namespace WelveMex.Common
{
  public static class OsUtils
  {
    /// <summary>
    /// 先頭(左端)からバイト数分の文字に切り詰めます。
    /// </summary>
    /// <param name="value"></param>
    /// <param name="byteLength"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static string LeftB(string value, int byteLength, Encoding encoding = null)
    {
      // A byte slice starting at byte 0; MidB decides how characters on the boundary are handled.
      return MidB(value, 0, byteLength, encoding);
    }
    /// <summary>
    /// 末端(右端)からバイト数分の文字に切り詰めます。
    /// </summary>
    /// <param name="value"></param>
    /// <param name="byteLength"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static string RightB(string value, int byteLength, Encoding encoding = null)
    {
      if (value == null)
        return null;
      // The start offset is the total byte count minus the wanted length, so the slice ends at the
      // end of the string. With UTF-8, "aあb" is 5 bytes, and RightB(v, 4) asks MidB for start 1
      // and length 4, giving "あb". If byteLength exceeds the total, the start goes negative and
      // the whole string is returned.
      var totalByteChar = (encoding ?? OsSettings.Encoding).GetByteCount(value);
      return MidB(value, totalByteChar - byteLength, byteLength, encoding);
    }
    /// <summary>
    /// 先頭(左端)から指定位置分の文字に切り詰めます。
    /// </summary>
    /// <param name="value"></param>
    /// <param name="byteStart"></param>
    /// <param name="byteLength"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static string MidB(string value, int byteStart, int byteLength, Encoding encoding = null)
    {
      if (value == null)
        return null;

      encoding = encoding ?? OsSettings.Encoding;
      // currentByte is the byte offset where the current character starts, summed from each
      // character's own byte count.
      int currentByte = 0;
      var sb = new StringBuilder();
      foreach (var c in value)
      {
        var cByteCnt = encoding.GetByteCount(c.ToString());
        // A character is kept only when it starts at or after byteStart and ends within byteStart
        // + byteLength; characters straddling either edge are dropped, never split. With UTF-8 and
        // "aあb", MidB(v, 0, 3) keeps "a" (1 byte) and stops at "あ", whose 3 bytes would end at
        // byte 4.
        if (byteStart <= currentByte)
        {
          // Once one character overflows the length the loop ends, so later, shorter characters
          // are not picked up either.
          if (byteLength < currentByte - byteStart + cByteCnt)
            break;
          sb.Append(c);
        }
        currentByte += cByteCnt;
      }
      return sb.ToString();
    }
    /// <summary>
    /// 文字列を右寄せして、左側のスペースを指定文字数に満たない場合は埋めます。
    /// </summary>
    /// <param name="value">文字列</param>
    /// <param name="length">埋める文字数</param>
    /// <param name="paddingChar">埋める文字</param>
    /// <returns></returns>
    public static string PadLeft(string value, int length, char paddingChar = ' ')
    {
      string returnValue = value;
      if (value != null)
      {
        // Strings already at or beyond length are returned unchanged, not cut, and null stays
        // null. PadLeft("7", 3, '0') gives "007".
        if (value.Length < length)
        {
          StringBuilder sb = new StringBuilder();
          for (int i = value.Length; i < length; i++)
          {
            sb.Append(paddingChar);
          }
          sb.Append(value);
          returnValue = sb.ToString();
        }
      }
      return returnValue;
    }
    /// <summary>
    /// 文字列を左寄せして、右側のスペースを指定文字数に満たない場合は埋めます。
    /// </summary>
    /// <param name="value">文字列</param>
    /// <param name="length">埋める文字数</param>
    /// <param name="paddingChar">埋める文字</param>
    /// <returns></returns>
    public static string PadRight(string value, int length, char paddingChar = ' ')
    {
      string returnValue = value;
      if (value != null)
      {
        // Same rules as PadLeft, with the padding appended: PadRight("ab", 4, '.') gives "ab..".
        if (value.Length < length)
        {
          StringBuilder sb = new StringBuilder(value);
          for (int i = value.Length; i < length; i++)
          {
            sb.Append(paddingChar);
          }
          returnValue = sb.ToString();
        }
      }
      return returnValue;
    }
    /// <summary>
    /// 文字列を右寄せして、左側のスペースを指定バイト数に満たない場合は埋めます。
    /// </summary>
    /// <param name="value">文字列</param>
    /// <param name="length">埋めるバイト数</param>
    /// <param name="paddingChar">埋める文字</param>
    /// <returns></returns>
    public static string PadLeftB(string value, int length, char paddingChar = ' ', Encoding encoding = null)
    {
      string returnValue = value;
      if (value != null)
      {
        encoding = encoding ?? OsSettings.Encoding;
        var byteCnt = encoding.GetByteCount(value);
        var paddingByteCnt = encoding.GetByteCount(paddingChar.ToString());
        // Padding is counted in whole padding characters, so the result never exceeds length bytes
        // and may fall short when the pad character takes several bytes. Nothing is added unless
        // at least one pad fits, and longer strings are not cut.
        if (byteCnt + paddingByteCnt <= length)
        {
          StringBuilder sb = new StringBuilder();
          // Appends one pad per step of paddingByteCnt, from byteCnt + paddingByteCnt up to
          // length. With a 1-byte space, "ab" and length 5 give i = 3, 4, 5, so three pads and "
          // ab". With UTF-8, a 3-byte pad, a 2-byte value and length 7, only i = 5 runs, leaving 5
          // bytes.
          for(int i = byteCnt + paddingByteCnt; i <= length; i+=paddingByteCnt)
          {
            sb.Append(paddingChar);
          }
          sb.Append(value);
          returnValue = sb.ToString();
        }
      }
      return returnValue;
    }
    /// <summary>
    /// 文字列を左寄せして、右側のスペースを指定バイト数に満たない場合は埋めます。
    /// </summary>
    /// <param name="value">文字列</param>
    /// <param name="length">埋めるバイト数</param>
    /// <param name="paddingChar">埋める文字</param>
    /// <returns></returns>
    public static string PadRightB(string value, int length, char paddingChar = ' ', Encoding encoding = null)
    {
      string returnValue = value;
      if (value != null)
      {
        encoding = encoding ?? OsSettings.Encoding;
        var byteCnt = encoding.GetByteCount(value);
        var paddingByteCnt = encoding.GetByteCount(paddingChar.ToString());
        if (byteCnt + paddingByteCnt <= length)
        {
          StringBuilder sb = new StringBuilder(value);
          // Same counting as PadLeftB, with the pads placed after the value.
          for (int i = byteCnt + paddingByteCnt; i <= length; i += paddingByteCnt)
          {
            sb.Append(paddingChar);
          }
          returnValue = sb.ToString();
        }
      }
      return returnValue;
    }
    /// <summary>
    /// 値のリストに指定したオブジェクトが存在するかの判定を行います。
    /// </summary>
    /// <param name="search">探したいオブジェクト</param>
    /// <param name="values">コレクション</param>
    /// <returns>判定</returns>
    public static bool Exists(this object search, IEnumerable values)
    {
      // A null search value never matches, not even a null element. Matching uses search.Equals,
      // so the search value's Equals override decides.
      if (search == null || values == null)
        return false;
      foreach (var value in values)
      {
        if (search.Equals(value))
          return true;
      }
      return false;
    }
    /// <summary>
    /// 指定した値のいずれかに一致するかの判定を行います。
    /// </summary>
    public static bool Exists<T>(this T search, params T[] values) => Exists((object)search, values);
    /// <summary>
    /// 列挙型を分割し、単独文字（カンマ、タブ）で接続し文字列にします。
    /// </summary>
    /// <typeparam name="T">列挙型の要素クラス</typeparam>
    /// <param name="values">文字列へ連結させる列挙型オブジェクト</param>
    /// <param name="separatorChar">間に置かせたい文字（カンマ、タブ）</param>
    /// <returns></returns>
    public static string Join<T>(char separatorChar, IEnumerable<T> values)
    {
      // A null values argument throws NullReferenceException. Each element is turned into text
      // with ToString and joined by the string overload.
      if (values == null)
        throw new NullReferenceException();
      return Join(separatorChar, values.Select(t => t.ToString()).ToArray());
    }

    /// <summary>
    /// 可変長文字列を分割し、単独文字（カンマ、タブ）で接続し文字列にします。
    /// （.NETのString.Joinが対応しているのは複数文字列）
    /// 空、または、Nullは空文字列とします。
    /// </summary>
    /// <param name="separatorChar">間に置かせたい文字（カンマ、タブ）</param>
    /// <param name="values">可変長文字列</param>
    /// <returns></returns>
    public static string Join(char separatorChar, params string[] values)
    {
      if (values == null)
        throw new NullReferenceException();
      // An empty array gives an empty string. Aggregate returns a single element as it is; with
      // more elements, string.Format writes null elements as empty text, so Join(',', "a", null,
      // "c") gives "a,,c".
      if(values.Length == 0)
        return string.Empty;
      return values.Aggregate((s1, s2) => (string.Format("{0}{1}{2}", s1, separatorChar, s2)));
    }
    /// <summary>
    /// コレクションの要素をリネームし、変換を行いターゲットコレクションへ複写します。
    /// </summary>
    /// <typeparam name="T">変換させる要素のクラス</typeparam>
    /// <param name="targetColleciton">複写先のコレクション</param>
    /// <param name="sourceCollection">複写元のコレクション</param>
    /// <param name="predicate">要素の一致判定</param>
    /// <returns>ターゲットコレクション</returns>
    public static IList<T> CopySourceToTargetCollection<T>(IList<T> targetColleciton, IList<T> sourceCollection, Func<T, T, bool> predicate = null)
    {
      // Brings targetColleciton in line with sourceCollection in place and returns it. A null
      // target returns null, and a null or empty source clears the target. Items are matched by
      // predicate, or by Equals when none is given, and matched target items are kept rather than
      // replaced by the source item.
      if (targetColleciton == null)
        return null;
      if (predicate == null)
      {
        predicate = new Func<T, T, bool>((t, s) => t.Equals(s));
      }
      if (!(sourceCollection?.Count > 0))
      {
        targetColleciton.Clear();
      }
      else
      {
        // ターゲットのみ存在するものを削除する
        foreach (var x in targetColleciton.Where(t => !sourceCollection.Any(s => predicate(t, s))).ToList())
          targetColleciton.Remove(x);

        // 複写実行
        int insPosition = 0;// 挿入位置
        // FirstOrDefault gives default(T) when nothing matches, and that is not null for value
        // types, so a result equal to default(T) is also treated as no match.
        T exitNode = default(T);// フェイルセーフ
        // insPosition is the slot after the last matched or inserted item, so unmatched source
        // items land after their predecessor in source order. For target [A, B, C] and source [B,
        // D, C]: A is removed, B found at 0 sets the position to 1, D is inserted at 1, and C
        // found at 2 sets it to 3, giving [B, D, C]. Matched items are never moved.
        foreach (var source in sourceCollection)
        {
          T target = targetColleciton.FirstOrDefault(t => predicate(t, source));
          if (target == null || target.Equals(exitNode))
          {
            // When the position is at or past the end, Add appends instead of calling Insert.
            if (targetColleciton.Count <= insPosition)
            {
              targetColleciton.Add(source);
              insPosition++;
            }
            else
            {
              targetColleciton.Insert(insPosition, source);
              insPosition++;
            }
          }
          else
          {
            insPosition = (targetColleciton.IndexOf(target) + 1);
          }
        }
      }
      return targetColleciton;
    }

    /// <summary>
    /// Null値を空文字に置き換える処理を行います。
    /// </summary>
    /// <param name="value">対象文字列</param>
    /// <returns>Null値が置き換わった文字列</returns>
    public static string ConvertNull(object value)
    {
      // Null becomes an empty string; anything else becomes its ToString result.
      if (value == null)
      {
        return "";
      }
      return value.ToString();
    }
    /// <summary>
    /// 文字列（オブジェクト）から型変換します。
    /// </summary>
    /// <param name="value">文字列オブジェクト</param>
    /// <param name="defValue">初期値（変換結果がnullの時）</param>
    /// <returns>出力値</returns>
    public static T Parse<T>(object value, T defValue = default(T))
    {
      // A null result from the conversion returns defValue; that covers an undefined enum value or
      // a swallowed converter failure. The cast unboxes a value type.
      var ret = Parse(value, typeof(T));
      if(ret != null)
      {
        return (T)ret;
      }
      return defValue;
    }
    /// <summary>
    /// 文字列（オブジェクト）から型変換した結果を返却します。
    /// </summary>
    /// <param name="value">文字列オブジェクト</param>
    /// <param name="t">変換先型</param>
    /// <returns>出力値</returns>
    public static object Parse(object value, Type t)
    {
      if (value == null || t == null)
        return null;
      // Checks run in order: value-type sources go to enum or value-type conversion, then
      // assignable values are returned as they are, then string targets use ToString, then a
      // TypeConverter. Parse(5, typeof(string)) passes the first step and gives "5".
      var readTypeInfo = value.GetType().GetTypeInfo();
      // A Nullable target is handled as its underlying type, so int? converts like int.
      var wType = Nullable.GetUnderlyingType(t) ?? t;
      var type = wType.GetTypeInfo();
      // 値型の場合
      if (readTypeInfo.IsValueType)
      {
        // 列挙型
        if (type.IsEnum)
        {
          // Enum targets accept only defined members. Otherwise null is returned, so Parse<T>
          // falls back to its default.
          return !Enum.IsDefined(wType, value) ? null : Enum.ToObject(wType, value);
        }
        // 値型
        else if (type.IsValueType)
        {
          // Any other value-type target goes through Convert.ChangeType, whose exceptions are not
          // caught here. Parse<int>(3.7) gives 4, since Convert rounds a double to the nearest
          // integer.
          return Convert.ChangeType(value, wType);
        }
      }
      // 継承型（同じ型、インターフェースを含む）の場合
      if (wType.IsAssignableFrom(readTypeInfo))
        return value;
      // 文字列の場合
      if (wType == typeof(string))
        return value.ToString();
      // 変換できる場合
      try
      {
        // The last step parses value.ToString() with the target type's TypeConverter when it
        // accepts the source type; Parse<int?>("12") reaches here and gives 12. Any exception in
        // this block is swallowed and null is returned.
        var typeConv = TypeDescriptor.GetConverter(wType);
        if (typeConv.CanConvertFrom(value.GetType()))
        {
          return typeConv.ConvertFromString(value.ToString());
        }
      }
      catch
      {

      }
      return null;
    }


    public static string GetFormattedXml(string xmlString, Encoding encoding = null)
    {
      // Parses and rewrites the XML with tab indentation and no XML declaration; malformed input
      // throws from XDocument.Parse.
      XDocument xDoc = XDocument.Parse(xmlString);
      using (var stringWriter = new StringWriter())
      {
        using (var xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings()
        {
          OmitXmlDeclaration = true,
          Encoding = encoding ?? OsSettings.Encoding,
          Indent = true,
          IndentChars = "\t",
          CloseOutput = false
        }))
        {
          // The writer's using block must end before the StringWriter is read, so its buffered
          // output is flushed. CloseOutput = false keeps the StringWriter open for that read.
          xDoc.Save(xmlWriter);
        }
        return stringWriter.ToString();
      }
    }

    /// <summary>
    /// 値が空でないかチェックします。
    /// </summary>
    /// <param name="value">オブジェクト</param>
    /// <returns>判定</returns>
    public static bool IsNotEmpty(this object value, bool trim = false)
    {
      return !IsEmpty(value, trim);
    }
    /// <summary>
    /// 値が空かどうかチェックします。
    /// </summary>
    /// <param name="value">オブジェクト</param>
    /// <returns>判定</returns>
    public static bool IsEmpty(this object value, bool trim = false)
    {
      // Null is empty. Other values compare their text with "", using ToString for non-strings.
      // With trim, whitespace-only text is empty too: IsEmpty("  ") is false but IsEmpty("  ",
      // true) is true.
      if (value == null)
      {
        return true;
      }
      string valueString = null;
      if (value is string)
      {
        valueString = (string)value;
      }
      else
      {
        valueString = value.ToString();
      }
      if (trim)
      {
        valueString = valueString.Trim();
      }
      return "".Equals(valueString);
    }
    /// <summary>
    /// リストが空でないか判定する
    /// </summary>
    public static bool IsNotEmptyList(ICollection collection)
    {
      // A null collection counts as empty.
      return collection != null ? collection.Count > 0 : false;
    }
    /// <summary>
    /// リストが空か判定する
    /// </summary>
    public static bool IsEmptyList(ICollection collection)
    {
      return !IsNotEmptyList(collection);
    }
    /// <summary>
    /// 値がTrue(Y、YES、OK、ONなど、状態がOKと解釈する)かチェックします。
    /// </summary>
    /// <param name="value">オブジェクト</param>
    /// <returns>判定</returns>
    public static bool IsTrue(this object value)
    {
      // Non-bool values are matched by their upper-cased ToString against a fixed set. The trim
      // applies only to the emptiness check, so " YES" with a leading space does not match. "on"
      // and the integer 1 give true; "N" and null give false.
      if (value is bool boolValue)
        return boolValue;
      // 空の場合は除く
      if (IsNotEmpty(value, true))
      {
        switch (value.ToString().ToUpper())
        {
          case "Y":
          case "YES":
          case "T":
          case "TRUE":
          case "ON":
          case "1":
            return true;
        }
      }
      return false;
    }
    /// <summary>
    /// 値がFalse(Y、YES以外、OFFなど、状態がNGと解釈する)かチェックします。
    /// </summary>
    /// <param name="value">オブジェクト</param>
    /// <returns>判定</returns>
    public static bool IsFalse(object value)
    {
      // Plain negation of IsTrue, so unrecognised text such as "maybe" counts as false.
      return !IsTrue(value);
    }

    /// <summary>
    /// 直列化与えます
    /// </summary>
    /// <typeparam name="T">直列化の型</typeparam>
    /// <param name="serializeFunction">直列化処理の関数</param>
    /// <param name="serializeObject">直列化するインスタンス</param>
    /// <returns>直列化された文字列</returns>
    /// <exception cref="OsException"></exception>
    public static string Serialize<T>(Func<Stream, T, bool> serializeFunction, T serializeObject, Encoding encoding = null)
    {
      // A null object throws before the try block, so it is not wrapped in OsException.
      if (serializeObject == null)
        throw new NullReferenceException();
      try
      {
        encoding = encoding ?? OsSettings.Encoding;
        using (var st = new MemoryStream())
        {
          // The function writes into the stream and reports success. False raises OsException,
          // which the catch below wraps in a second OsException.
          if (!serializeFunction(st, serializeObject))
          {
            throw new OsException("直列化に失敗しました。");
          }
          // Writing leaves the position at the end, so the stream is rewound before it is read
          // back as text in the given encoding.
          st.Seek(0, SeekOrigin.Begin);
          using (var sr = new StreamReader(st, encoding))
            return sr.ReadToEnd();
        }
      }
      catch (Exception e)
      {
        throw new OsException("直列化出来ない値が指定されました。", e);
      }

    }
    /// <summary>
    /// 直列化をインスタンス化を行います。
    /// </summary>
    /// <typeparam name="T">直列化を行う型</typeparam>
    /// <param name="deserializeFunction">逆直列化の関数</param>
    /// <param name="serializedString">直列化した文字列</param>
    /// <returns>直列化元のインスタンス</returns>
    /// <exception cref="OsException"></exception>
    public static T Deserialize<T>(Func<Stream, T> deserializeFunction, string serializedString, Encoding encoding = null)
    {
      // Null or empty text returns default(T) without calling the function. Whitespace-only text
      // is not treated as empty here and goes on to the function.
      if (IsEmpty(serializedString))
        return default(T);
      try
      {
        encoding = encoding ?? OsSettings.Encoding;
        // The text is turned back into bytes with the given encoding. Any failure, including one
        // inside the function, is wrapped in OsException.
        using (MemoryStream stream = new MemoryStream(encoding.GetBytes(serializedString)))
        {
          return deserializeFunction(stream);
        }
      }
      catch (Exception e)
      {
        throw new OsException("直列化を復元出来ない値が指定されました。", e);
      }
    }
    /// <summary>
    /// 直列化を行う
    /// </summary>
    /// <typeparam name="T">直列化型</typeparam>
    /// <param name="serializeObject">直列化するオブジェクト</param>
    /// <param name="encoding">文字コード</param>
    /// <returns>直列化した文字列</returns>
    public static string Serialize<T>(this T serializeObject, Encoding encoding = null)
    {
      // Uses the compile-time type T for the serializer, not the runtime type of the object.
      return Serialize(typeof(T), serializeObject, null, encoding);
    }
    /// <summary>
    /// 直列化を行う
    /// </summary>
    /// <typeparam name="T">直列化型</typeparam>
    /// <param name="serializeObject">直列化するオブジェクト</param>
    /// <param name="settings">XMLドキュメントレベルのフォーマッティングの設定</param>
    /// <param name="encoding">文字コード</param>
    /// <returns>直列化した文字列</returns>
    public static string Serialize<T>(T serializeObject, XmlWriterSettings settings, Encoding encoding = null)
    {
      return Serialize(typeof(T), serializeObject, settings, encoding);
    }
    /// <summary>
    /// 直列化を行う
    /// </summary>
    /// <param name="serializeType">直列化の型</param>
    /// <param name="serializeObject">直列化するオブジェクト</param>
    /// <param name="encoding">文字コード</param>
    /// <returns>直列化した文字列</returns>
    public static string Serialize(Type serializeType, object serializeObject, Encoding encoding = null)
    {
      return Serialize(serializeType, serializeObject, null, encoding);
    }
    /// <summary>
    /// 直列化を行う
    /// </summary>
    /// <param name="serializeType">直列化の型</param>
    /// <param name="serializeObject">直列化するオブジェクト</param>
    /// <param name="settings">XMLドキュメントレベルのフォーマッティングの設定</param>
    /// <param name="encoding">文字コード</param>
    /// <returns>直列化した文字列</returns>
    public static string Serialize(Type serializeType, object serializeObject, XmlWriterSettings settings, Encoding encoding = null)
    {
      // The DataContractSerializer writes straight to the stream, or through an XmlWriter built
      // from settings. That writer is disposed inside the lambda, so its output is flushed before
      // the shared Serialize rewinds and reads the stream.
      return Serialize((stream, value) =>
      {
        var serializer = new DataContractSerializer(serializeType);
        if (settings == null)
        {
          serializer.WriteObject(stream, value);
        }
        else
        {
          using (var writer = XmlWriter.Create(stream, settings))
          {
            serializer.WriteObject(writer, value);
          }
        }
        return true;
      }, serializeObject, encoding);
    }
    /// <summary>
    /// 直列化した文字列をインスタンス化を行います。
    /// </summary>
    /// <typeparam name="T">直列化の型</typeparam>
    /// <param name="serializedString">直列化した文字列</param>
    /// <returns>直列化元のインスタンス</returns>
    public static T Deserialize<T>(this string serializedString, Encoding encoding = null)
    {
      // The object result is cast to T after the OsException wrapping, so a type mismatch surfaces
      // as InvalidCastException.
      return (T)Deserialize(typeof(T), serializedString, encoding);
    }
    /// <summary>
    /// 直列化した文字列をインスタンス化を行います。
    /// </summary>
    /// <param name="deserializeType">直列化の型</param>
    /// <param name="serializedString">直列化した文字列</param>
    /// <returns>直列化元のインスタンス</returns>
    public static object Deserialize(Type deserializeType, string serializedString, Encoding encoding = null)
    {
      return Deserialize(stream =>
      {
        var serializer = new DataContractSerializer(deserializeType);
        return serializer.ReadObject(stream);
      }, serializedString, encoding);
    }

    /// <summary>
    /// JSON直列化を行う
    /// </summary>
    /// <param name="serializeType">直列化の型</param>
    /// <param name="serializeObject">直列化するオブジェクト</param>
    /// <param name="encoding">文字コード</param>
    /// <returns>直列化した文字列</returns>
    public static string SerializeJson(Type serializeType, object serializeObject, Encoding encoding = null)
    {
      // Same stream path as XML serialization, with DataContractJsonSerializer writing the object.
      return Serialize((stream, value) =>
      {
        var serializer = new DataContractJsonSerializer(serializeType);
        serializer.WriteObject(stream, serializeObject);
        return true;
      }, serializeObject, encoding);
    }
    /// <summary>
    /// JSON直列化を行う
    /// </summary>
    /// <typeparam name="T">JSON直列化の型</typeparam>
    /// <param name="serializeObject">直列化するオブジェクト</param>
    /// <returns>直列化した文字列</returns>
    public static string SerializeJson<T>(T serializeObject, Encoding encoding = null)
    {
      return SerializeJson(typeof(T), serializeObject, encoding);
    }
    /// <summary>
    /// 直列化した文字列をインスタンス化を行います。
    /// </summary>
    /// <param name="deserializeType">直列化の型</param>
    /// <param name="serializedString">直列化した文字列</param>
    /// <returns>直列化元のインスタンス</returns>
    public static object DeserializeJson(Type deserializeType, string serializedString, Encoding encoding = null)
    {
      // JSON counterpart of Deserialize(Type, ...), sharing its empty-text and error handling.
      return Deserialize(stream =>
      {
        var serializer = new DataContractJsonSerializer(deserializeType);
        return serializer.ReadObject(stream);
      }, serializedString, encoding);
    }
    /// <summary>
    /// 直列化した文字列をインスタンス化を行います。
    /// </summary>
    /// <typeparam name="T">直列化の型</typeparam>
    /// <param name="serializedString">直列化した文字列</param>
    /// <returns>直列化元のインスタンス</returns>
    public static T DeserializeJson<T>(string serializedString, Encoding encoding = null)
    {
      return (T)DeserializeJson(typeof(T), serializedString, encoding);
    }

    /// <summary>
    /// action -> completeの順に処理を実行し、
    /// INGに変化した後のcomplete前の処理をstopし、DONEに変化したらmethodを終了する
    /// </summary>
    /// <param name="action"></param>
    /// <param name="check"></param>
    /// <returns></returns>
    public static bool RepeatUntilSuccessful(Action action, Func<bool> check, int limit = 100)
    {
      // The check runs first and action runs only after a failed check, so a check that already
      // passes runs no action. With limit 2 and a check that never passes, the order is check,
      // action, check, action, check, and false is returned: limit actions and limit + 1 checks. A
      // limit of -1 removes the caller's bound.
      if (action == null)
        throw new NullReferenceException("Action method was null.");
      if (check == null)
        throw new NullReferenceException("Check function was null.");
      bool result = false;
      int count = 0;
      while (!(result = check()) && (limit == -1 || limit > count))
      {
        // The global cap applies even with limit -1: the exception is thrown once the count
        // reaches InfinityLoopException.InfinityLoopCount, before that round's action runs.
        if((count += 1) >= InfinityLoopException.InfinityLoopCount)
          throw new InfinityLoopException();
        action();
      }
      return result;
    }
    /// <summary>
    /// action -> completeの順に処理を実行し、
    /// INGに変化した後のcomplete前の処理をstopし、DONEに変化したらmethodを終了する
    /// </summary>
    /// <param name="func"></param>
    /// <returns></returns>
    public static bool RepeatUntilSuccessful(Func<bool> func, int limit = 100)
    {
      if (func == null)
        throw new NullReferenceException("Function was null.");
      bool result = false;
      int count = 0;
      // func is both the work and the check. The count + 1 makes limit the total number of
      // calls. For example, limit 3 calls func at most 3 times.
      while (!(result = func()) && (limit == -1 || limit > count + 1))
      {
        // As in the other overload, reaching InfinityLoopException.InfinityLoopCount throws,
        // whatever the limit is.
        if ((count += 1) >= InfinityLoopException.InfinityLoopCount)
          throw new InfinityLoopException();

      }
      return result;
    }
    /// <summary>
    /// action -> complete -> sleepの順に処理を実行し、
    /// INGに変化した後のcomplete前の処理をstopし、DONEに変化したらmethodを終了する
    /// </summary>
    /// <param name="action"></param>
    /// <param name="check"></param>
    /// <returns></returns>
    public static bool RepeatUntilSuccessfulWithSleep(Action action, Func<bool> check, int sleepMilliSeconds, int limit = 100)
    {
      if (action == null)
        throw new NullReferenceException("Action method was null.");
      if (check == null)
        throw new NullReferenceException("Check function was null.");
      // The first action runs before any check, and the inner loop gets limit - 1, so action runs
      // limit times in all, each later one after a sleep. With limit 3 and a check that never
      // passes, the order is action, check, sleep and action, check, sleep and action, check, and
      // then false is returned.
      action();
      return RepeatUntilSuccessful(() =>
      {
        // Task.Delay(...).Wait() blocks the calling thread for the interval.
        Task.Delay(sleepMilliSeconds).Wait();
        action();
      }, check, limit == -1 ? -1 : limit - 1);
    }
    /// <summary>
    /// action -> complete -> sleepの順に処理を実行し、
    /// INGに変化した後のcomplete前の処理をstopし、DONEに変化したらmethodを終了する
    /// </summary>
    /// <param name="func"></param>
    /// <returns></returns>
    public static bool RepeatUntilSuccessfulWithSleep(Func<bool> func, int sleepMilliSeconds, int limit = 100)
    {
      // The sleep becomes the action and func becomes the check, so func runs limit times, with a
      // sleep between calls and none before the first. Limit 3 gives func, sleep, func, sleep,
      // func.
      return RepeatUntilSuccessful(() => Task.Delay(sleepMilliSeconds).Wait(), func, limit == -1 ? -1 : limit - 1);
    }
  }
}
