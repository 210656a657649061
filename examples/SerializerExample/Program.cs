/*
 * Builds a ledger of two accounts that share one Currency object, serializes it to an XML string
 * with a password, then loads that string into an XmlDocument and deserializes it back with the
 * same password. It prints each restored account and whether both accounts still point to one
 * Currency instance. A last deserialization uses a different password and expects
 * InvalidPasswordException. The same PrintingMapper is given to every SmartSerializer, so all of
 * its callbacks print to the console.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using FinancesAppCommon.Serializer;
using FinancesAppCommon.Serializer.Exceptions;

namespace SerializerExample
{
    public enum AccountKind
    {
        Cash,
        Card
    }

    public class Currency
    {
        private string _code;

        public Currency() { }

        public Currency(string code)
        {
            _code = code;
        }

        public string Code
        {
            get { return _code; }
        }
    }

    public class Account
    {
        private string _name;
        private decimal _balance;
        private DateTime _opened;
        private AccountKind _kind;
        /// <summary>
        /// A null limit is printed as "none" by ToString, as for the Wallet account.
        /// </summary>
        private decimal? _limit;
        private Currency _currency;

        public Account() { }

        public Account(string name, decimal balance, DateTime opened, AccountKind kind, decimal? limit, Currency currency)
        {
            _name = name;
            _balance = balance;
            _opened = opened;
            _kind = kind;
            _limit = limit;
            _currency = currency;
        }

        public override string ToString()
        {
            // For the Visa account this gives "Visa: -35.20 EUR, Card, opened 2025-06-01, limit
            // 1000", with the decimal separator depending on the current culture.
            return string.Format("{0}: {1} {2}, {3}, opened {4:yyyy-MM-dd}, limit {5}",
                _name, _balance, _currency.Code, _kind, _opened, _limit.HasValue ? _limit.ToString() : "none");
        }

        public Currency Currency
        {
            get { return _currency; }
        }
    }

    public class Ledger
    {
        private List<Account> _accounts = new List<Account>();

        public List<Account> Accounts
        {
            get { return _accounts; }
        }
    }

    public class PrintingMapper : IImportMapper
    {
        public void SetImportFileVersion(string version)
        {
            Console.WriteLine("file version: " + version);
        }

        public void PrimitiveFieldNotFound(string oldFieldName, object oldValue, object parentObject)
        {
            // Only the field name and old value are printed.
            Console.WriteLine("field not found: " + oldFieldName + " = " + oldValue);
        }

        public void ObjectDeserialized(object objectInstance)
        {
            Console.WriteLine("deserialized: " + objectInstance.GetType().Name);
        }
    }

    public class Program
    {
        public static void Main()
        {
            Currency euro = new Currency("EUR");
            Ledger ledger = new Ledger();
            // Both accounts get the same euro instance, so there is one shared reference to check
            // after the round trip.
            ledger.Accounts.Add(new Account("Wallet", 120.50m, new DateTime(2024, 1, 15), AccountKind.Cash, null, euro));
            ledger.Accounts.Add(new Account("Visa", -35.20m, new DateTime(2025, 6, 1), AccountKind.Card, 1000m, euro));

            PrintingMapper mapper = new PrintingMapper();
            string xml = new SmartSerializer(mapper).Serialize(ledger, "s3cret");
            Console.WriteLine(xml);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            Ledger restored = (Ledger)new SmartSerializer(mapper).Deserialize(doc, "s3cret");
            foreach (Account account in restored.Accounts)
            {
                Console.WriteLine(account);
            }
            // Currency does not overload ==, so this compares references and prints True only if
            // one object was restored for both accounts.
            Console.WriteLine("currency shared: " + (restored.Accounts[0].Currency == restored.Accounts[1].Currency));

            try
            {
                // The result is discarded; any exception other than InvalidPasswordException
                // leaves Main.
                new SmartSerializer(mapper).Deserialize(doc, "wrong");
            }
            catch (InvalidPasswordException)
            {
                Console.WriteLine("wrong password: refused");
            }
        }
    }
}
