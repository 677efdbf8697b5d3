/*
 * Keeps up to five recently used certificates, newest first, each identified by issuer simple name
 * and serial number, and stores them in the current user's registry. Load and Save move the array
 * to and from the registry, and Put moves a certificate to the front. Compare, exposed through
 * COMPARER, orders certificates so that an ascending sort places unlisted ones first and the most
 * recently used one last. Occupied slots are kept at the front, and Find relies on this.
 */
using Microsoft.Win32;
using System;
using System.Security.Cryptography.X509Certificates;

namespace XmlSigner
{
    public static class CertificatesMRUList
    {
        private class CertificatesMRUListItem
        {
            public string Issuer { get; set; }

            public string SerialNumber { get; set; }

            /// <summary>
            /// The stored form joins issuer and serial with '|', e.g. "Issuer|01AB", and Load
            /// splits it back at the same character.
            /// </summary>
            public override string ToString()
            {
                return Issuer + "|" + SerialNumber;
            }

            public bool IsEmpty
            {
                get
                {
                    return Issuer == null;
                }
            }

            public void Clear()
            {
                Issuer = null;
                SerialNumber = null;
            }
        }

        private const string KEY = @"SOFTWARE\Lornemex\XmlSigner\MRU";
        private const int MAX_ITEMS = 5;

        private static CertificatesMRUListItem[] items = new CertificatesMRUListItem[MAX_ITEMS];

        public static readonly X509Certificate2MRUComparer COMPARER = new X509Certificate2MRUComparer();

        public static void Load()
        {
            // The list is reset before reading, so if the key is absent the list stays empty.
            items = new CertificatesMRUListItem[MAX_ITEMS];

            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(KEY, true))
            {
                if (rk != null)
                {
                    int itemsIndex = 0;
                    for (int i = 0; i < MAX_ITEMS; i++)
                    {
                        // Values are named 00 to 04. Empty or missing ones are skipped and later
                        // ones move up through itemsIndex, so values 00 and 03 land in slots 0 and
                        // 1.
                        string s = rk.GetValue(i.ToString("D2")) as string;
                        if (!String.IsNullOrEmpty(s))
                        {
                            var parts = s.Split('|');
                            items[itemsIndex] = new CertificatesMRUListItem
                            {
                                Issuer = parts[0],
                                SerialNumber = parts[1]
                            };
                            itemsIndex++;
                        }
                    }

                    rk.Close();
                }
            }
        }

        public static void Save()
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(KEY, true) ?? Registry.CurrentUser.CreateSubKey(KEY))
            {
                if (rk == null)
                {
                    return;
                }
                
                // All existing values are deleted first, so slots emptied since the last save
                // don't linger.
                foreach (string name in rk.GetValueNames())
                {
                    rk.DeleteValue(name);
                }

                for (int i = 0; i < MAX_ITEMS; i++)
                {
                    CertificatesMRUListItem item = items[i];
                    // Writing stops at the first empty slot, the end of the occupied prefix.
                    if (item == null || item.IsEmpty)
                    {
                        break;
                    }
                    rk.SetValue(i.ToString("D2"), item.ToString(), RegistryValueKind.String);
                }

                rk.Close();
            }
        }

        public static void Put(X509Certificate2 cert)
        {
            string Issuer = cert.GetNameInfo(X509NameType.SimpleName, true);
            string SerialNumber = cert.SerialNumber;

            int index = Find(cert);

            if (index == 0)
            {
                return;
            }

            // An entry found at index k moves to the front, and the k entries before it shift down
            // one: [A,B,C,D,E] with C (k = 2) becomes [C,A,B,D,E]. The snapshot keeps the old
            // order readable while items is overwritten.
            if (index != -1)
            {
                var clearItems = new CertificatesMRUListItem[MAX_ITEMS];
                Array.Copy(items, 0, clearItems, 0, MAX_ITEMS);

                items[0] = clearItems[index];

                Array.Copy(clearItems, 0, items, 1, index);
                if (index < MAX_ITEMS - 1)
                {
                    Array.Copy(clearItems, index + 1, items, index + 1, MAX_ITEMS - index - 1);
                }
            }
            else
            {
                // A new certificate goes in front, the first four entries shift down and the fifth
                // is dropped: [A,B,C,D,E] plus F becomes [F,A,B,C,D].
                var currentItems = new CertificatesMRUListItem[MAX_ITEMS - 1];
                Array.Copy(items, 0, currentItems, 0, MAX_ITEMS - 1);

                items[0] = new CertificatesMRUListItem
                {
                    Issuer = Issuer,
                    SerialNumber = SerialNumber
                };

                Array.Copy(currentItems, 0, items, 1, MAX_ITEMS - 1);
            }
        }

        /// <summary>
        /// Returns 0 when both certificates sit in the same slot. An unlisted certificate is
        /// smaller than a listed one, and between listed ones the older, higher index is smaller.
        /// Between unlisted ones the earlier NotAfter is smaller, and an equal NotAfter falls back
        /// to comparing serial numbers.
        /// </summary>
        public static int Compare(X509Certificate2 c1, X509Certificate2 c2)
        {
            int i1 = Find(c1);
            int i2 = Find(c2);

            if (i1 >= 0 && i1 == i2)
            {
                return 0;
            }

            if ((i1 < 0) != (i2 < 0))
            {
                if (i1 < 0)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }

            if (i1 >= 0)
            {
                if (i1 > i2)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                if (c1.NotAfter == c2.NotAfter)
                {
                    return string.Compare(c1.SerialNumber, c2.SerialNumber, StringComparison.InvariantCulture);
                }
                else
                {
                    if (c1.NotAfter < c2.NotAfter)
                    {
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                }
            }
        }

        /// <summary>
        /// The scan stops at the first null slot, because no entry follows one, and returns -1 if
        /// nothing matches.
        /// </summary>
        private static int Find(X509Certificate2 cert)
        {
            string Issuer = cert.GetNameInfo(X509NameType.SimpleName, true);
            string SerialNumber = cert.SerialNumber;

            for (int i = 0; i < MAX_ITEMS; i++)
            {
                CertificatesMRUListItem item = items[i];
                if (item == null)
                {
                    return -1;
                }
                if ((item.SerialNumber == SerialNumber) && (item.Issuer == Issuer))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
