// Small working replacement for the iFruitAddon2 phone add-on: when the player calls a contact by name, the
// next Update() of the phone that holds it raises that contact's Answered.
using System;
using System.Collections.Generic;
using GTA;

namespace iFruitAddon2
{
    public enum ContactIcon { Blank }

    public class iFruitContact
    {
        public iFruitContact(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public ContactIcon Icon { get; set; }
        public event Action<iFruitContact> Answered;

        internal void Answer() => Answered?.Invoke(this);
    }

    public class CustomiFruit
    {
        private static string _called;

        public List<iFruitContact> Contacts { get; } = new List<iFruitContact>();

        // The player's part: call a contact by name.
        public static void Call(string name)
        {
            _called = name;
            Output.Line("calling", name);
        }

        public void Update()
        {
            iFruitContact contact = Contacts.Find(c => c.Name == _called);
            if (contact != null)
            {
                _called = null;
                contact.Answer();
            }
        }

        public void Close() => Output.Line("phone closed");
    }
}
