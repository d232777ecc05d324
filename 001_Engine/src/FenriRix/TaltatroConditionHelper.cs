/*
 * Gives the query builders a condition's type tag and operand list, returning the condition's own
 * stored fields directly.
 */
using System;
using System.Collections;

namespace FenriRix
{
    internal class TaltatroConditionHelper
    {
        private TaltatroConditionHelper() { }

        public static String getType(TaltatroCondition cond)
        {
            return cond.mType;
        }

        public static ArrayList getValue(TaltatroCondition cond)
        {
            return cond.mConditions;
        }
    }
}
