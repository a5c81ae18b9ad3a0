/*
 * Builds random strings from a pool of caller-chosen characters, seeding a System.Random from four
 * bytes of a cryptographic generator on every call.
 */
using System;
using System.Security.Cryptography;

namespace Minetia
{
    public class CelString
    {
        public CelString()
        {

        }

        /// <summary>
        /// 获取随机字符串
        /// </summary>
        /// <param name="length">字符串长度</param>
        /// <param name="useNum">是否包含数字0~9</param>
        /// <param name="useLow">是否包含小写字母</param>
        /// <param name="useUpp">是否包含大写字母</param>
        /// <param name="useSpe">是否包含特殊字符</param>
        /// <param name="custom">要包含的自定义字符串</param>
        /// <returns>指定长度的随机字符串</returns>
        public string GetRandomString(int length, bool useNum, bool useLow, bool useUpp, bool useSpe, string custom)
        {
            try
            { 
                byte[] b = new byte[4];

                new RNGCryptoServiceProvider().GetBytes(b);

                // The four random bytes become the Int32 seed, so two calls made in the same
                // instant still get different sequences.
                Random r = new Random(BitConverter.ToInt32(b, 0));

                // The pool starts with custom, and each enabled set is appended. A character that
                // appears more than once is picked proportionally more often: custom "aa" with
                // useNum gives a 12-character pool in which 'a' has a 2 in 12 chance.
                string s = null, str = custom;

                if (true == useNum) { 
                    str += "0123456789";
                }
                if (true == useLow) { 
                    str += "abcdefghijklmnopqrstuvwxyz"; 
                }
                if (true == useUpp) { 
                    str += "ABCDEFGHIJKLMNOPQRSTUVWXYZ"; 
                }
                if (true == useSpe) { 
                    str += "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~"; 
                }

                // With length 0 the loop never runs and s stays null, so null is returned. An
                // empty pool makes Substring throw, and the catch turns that into an empty string.
                for (int i = 0; i < length; i++)
                { 
                    s += str.Substring(r.Next(0, str.Length), 1); 
                }

                return s;
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                return string.Empty;
            }
        }
    }
}
