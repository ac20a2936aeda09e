/*
 * Wraps the "C" element of a device document as a fiscal check. Its lines come from the "P"
 * children, its payments from Payments.FromC, and its number, total and referenced checks from the
 * "E" child. Lines and payments are built on first access and then reused by the indexer, Count
 * and enumeration. The check type comes from attribute T, where "0" is a sale and "1" is a return.
 * ToString combines the type, Number and ReferencedCheckNumbers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brivato.Internal;
using System.Runtime.InteropServices;
using System.Xml.Linq;


namespace Brivato
{
   /// <summary>
   /// Представляет фискальный чек
   /// </summary>
   [ClassInterface(ClassInterfaceType.AutoDispatch)]
   [ComVisible(true)]
   public sealed class FiscalCheck : XMLDocument, IEnumerable<FiscalLine>
   {
      private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

      /// <summary>
      /// Holds one FiscalLine per "P" element, in document order, built once on first use.
      /// </summary>
      private readonly Lazy<FiscalLine[]> _lines;
      private readonly Lazy<Payments> _payments;

      private readonly XElement C;
      private readonly XElement E;

      FiscalLine[] lines { get { return _lines.Value; } }

      /// <summary>
      /// C.Parent is passed to the base as its DAT element, while E is looked up once and shared by
      /// Number, ReferencedCheckNumbers and Sum.
      /// </summary>
      internal FiscalCheck(string xml, XElement C) : base(xml, C.Parent)
      {
         this.C = C;
         this.E = C.Element("E");
         this._lines = new Lazy<FiscalLine[]>(() => C.Elements("P").Select(P => new FiscalLine(P)).ToArray());
         this._payments = new Lazy<Payments>(() => Payments.FromC(C));
      }

      public override DocumentType DocumentType
      {
         get
         {
            var attr = C.AttributeValue<string>("T");
            switch (attr)
            {
               case "0": return DocumentType.FiscalCheck;
               case "1": return DocumentType.FiscalCheck_Return;

               // Any other T value logs a warning each time the property is read and yields
               // Unknown.
               default:
                  logger.Warn("Обнаружен фискальный чек неизвестного типа: " + attr);
                  return DocumentType.Unknown;
            }
         }
      }

      public FiscalLine this[int number]
      {
         get
         {
            // The index is 1-based, so 1 maps to lines[0], and 0 or Count + 1 return null instead
            // of throwing.
            if (number >= 1 && number <= lines.Length) return lines[number - 1];
            else return null;
         }
      }

      /// <summary>
      /// Номер чека
      /// </summary>
      public int Number
      {
         get { return E.AttributeValue<int>("NO"); }
      }

      /// <summary>
      /// Количество позиций в документе
      /// </summary>
      public int Count
      {
         get { return lines.Length; }
      }

      /// <summary>
      /// Разделяя запятой,
      /// возвращает номера чеков, возврат по которым был выполнен данным чеком
      /// </summary>
      public string ReferencedCheckNumbers
      {
         get
         {
            return E.AttributeValue<string>("RNO", null);
         }
      }

      public decimal Sum
      {
         // The decimal is marshalled as Currency for COM callers.
         [return: MarshalAs(UnmanagedType.Currency)]
         get
         {
            // SM holds an integer count of hundredths, so SM = 12345 gives 123.45.
            return E.AttributeValue<int>("SM") * 0.01m;
         }
      }

      IEnumerator<FiscalLine> IEnumerable<FiscalLine>.GetEnumerator()
      {
         return ((IEnumerable<FiscalLine>)lines).GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return lines.GetEnumerator();
      }

      public override string ToString()
      {
         switch (this.DocumentType)
         {
            case DocumentType.FiscalCheck: return "Фискальный чек №{0} (реализация)".FormatWith(Number);
            case DocumentType.FiscalCheck_Return:

               // Holds the comma-separated RNO list, or null when the attribute is absent.
               var referencedChecks = ReferencedCheckNumbers;
               if (referencedChecks != null)
               {
                  return "Фискальный чек №{0} (возврат по {1})".FormatWith(Number, referencedChecks);
               }
               else
               {
                  return "Фискальный чек №{0} (возврат)".FormatWith(Number);
               }

            default: return "Фискальный чек №" + Number;
         }
      }



      //Все знчения возвращаются с плавающей запятой!

      /// <summary>
      /// Сумма, полученная наличными
      /// </summary>
      public decimal Cash
      {
         // Reads form 0 of Payments, the first form in its list.
         [return: MarshalAs(UnmanagedType.Currency)]
         get { return Payments[0]; }
      }

      /// <summary>
      /// Суммы, полученные по разным формам оплаты.
      /// 0 - Cash, 1 - ElectronicPayment, 2 - Prepayment, 3 – Credit, 4 – Other 
      /// </summary>
      public Payments Payments
      {
         get { return _payments.Value; }
      }
   }
}
