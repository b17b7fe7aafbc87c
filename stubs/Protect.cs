// Stand-in for the licence server's attributes. The server is not here, so LicenseOrBlock
// always refuses, and LicenseDetail allows its trial minutes, counted from the first protected
// call of the running program, and then refuses. AspectInjector weaves the check into the entry
// of every method that carries one of them.
using System;
using AspectInjector.Broker;

namespace CalvanexProtect
{
    [Injection(typeof(LicenceCheck), Inherited = true)]
    [AttributeUsage(AttributeTargets.Method)]
    public class LicenseOrBlockAttribute : Attribute { }

    /// <summary>The trial attribute, as the files that import this namespace name it.</summary>
    public class LicenseDetailAttribute : LessokajiProtect.LicenseDetailAttribute { }

    [Aspect(Scope.Global)]
    public class LicenceCheck
    {
        static DateTime? firstCall;

        [Advice(Kind.Before, Targets = Target.Method)]
        public void Check([Argument(Source.Triggers)] Attribute[] triggers, [Argument(Source.Name)] string name)
        {
            lock (typeof(LicenceCheck))
                firstCall ??= DateTime.Now;
            foreach (var trigger in triggers)
            {
                if (trigger is LicenseOrBlockAttribute)
                    throw new UnauthorizedAccessException("No licence for " + name);
                if (trigger is LessokajiProtect.LicenseDetailAttribute trial && DateTime.Now > firstCall.Value.AddMinutes(trial.trialMinutes))
                    throw new UnauthorizedAccessException("Trial of " + trial.trialMinutes + " minutes is over for " + name);
            }
        }
    }
}

namespace LessokajiProtect
{
    [Injection(typeof(CalvanexProtect.LicenceCheck), Inherited = true)]
    [AttributeUsage(AttributeTargets.Method)]
    public class LicenseDetailAttribute : Attribute
    {
        public int trialMinutes;
    }

    /// <summary>The blocking attribute, as the files that import this namespace name it.</summary>
    public class LicenseOrBlockAttribute : CalvanexProtect.LicenseOrBlockAttribute { }
}

namespace LessokajiWeaver.MagicAttributes
{
    /// <summary>Marks a build-information property; the string it returns is kept.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ReplaceWithCompileInfo : Attribute { }
}
