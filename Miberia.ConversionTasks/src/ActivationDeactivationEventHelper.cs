/*
 * Generates C# statements that subscribe to the current core window's visibility changes and call
 * the configured activated or deactivated handler methods. GetEventSubscriptionCode parses a fixed
 * source template into a block. A replace pass then turns each placeholder call into a call to the
 * named handler, or into an empty statement when that handler is null. The block's inner
 * statements are returned for insertion elsewhere.
 */
using Zenletia.CSharp.AST;
using Zenletia.CSharp.Parser;
using Zenletia.Common.Tools;
using System.Linq;

namespace Miberia.ConversionTasks
{
    class ActivationDeactivationEventHelper
    {
        /// <summary>
        /// The outer braces make the template parse as one block statement. The captured flag
        /// ignores the first VisibilityChanged event; later, becoming visible calls the activated
        /// handler and reapplies the frame's navigation state, and becoming hidden calls the
        /// deactivated handler.
        /// </summary>
        private const string activationDeactivationCodeTemplate =
@"
{
   bool firstVisibilityEvent = true;
   Window.Current.CoreWindow.VisibilityChanged += (windowObj, firstVisibilityEventArgs) => 
   {
      if (firstVisibilityEvent)
      {
         firstVisibilityEvent = false;
      }
      else
      {
         if (firstVisibilityEventArgs.Visible) 
         {
            ACTIVATED_PLACEHOLDER(null, null);
            // Refresh the current page
            Frame currentFrame = Window.Current.Content as Frame;
            if (currentFrame != null)
            {
                var navstate = currentFrame.GetNavigationState();
                currentFrame.SetNavigationState(navstate);
            }
         }
         else
         {
            DEACTIVATED_PLACEHOLDER(null, null);
         }

      }
   };
}
";
        internal string ActivatedEventHandler { get; set; }
        internal string DeactivatedEventHandler { get; set; }
        /// <summary>
        /// True when at least one handler name is set, the same condition GetEventSubscriptionCode
        /// needs to produce any code.
        /// </summary>
        public bool NeedsToAddEventsTemplate => this.ActivatedEventHandler != null || this.DeactivatedEventHandler != null;

        internal CSStat[] GetEventSubscriptionCode()
        {
            // With no handler set, returns an empty array without parsing the template.
            if (this.ActivatedEventHandler == null && this.DeactivatedEventHandler == null) return new CSStat[0];
            var codeTemplate = ReplaceInCodeTemplate();
            return codeTemplate.Stats.ToArray();
        }

        private CSBlock ReplaceInCodeTemplate()
        {
            var parser = new CSParser();
            var codeTemplate = (CSBlock)parser.ParseStat(ActivationDeactivationEventHelper.activationDeactivationCodeTemplate);

            var replacer = new ReplaceSearcher();
            // Visits expression statements; anything that is not a call to a simply named
            // placeholder is returned unchanged.
            replacer.Spec = RSpec<ReplaceState>.New((CSExpressionStat stat) => {

                CSStat original = stat;
                CSCall call = stat.Expr as CSCall;
                CSSingleAccess method;
                if (call != null && (method = call.Method as CSSingleAccess) != null)
                {
                    if (method.Name.Text == "ACTIVATED_PLACEHOLDER")
                    {
                        if (ActivatedEventHandler != null)
                        {
                            // Keeps the call's (null, null) arguments and swaps only the callee,
                            // so handler "OnActivated" yields OnActivated(null, null).
                            original = stat.Copy(call.Copy(CSEmit.Instance.Id(ActivatedEventHandler)));
                        }
                        else
                        {
                            // A missing handler leaves an empty statement in place of the
                            // placeholder call.
                            original = CSEmit.Instance.EmptyStat();
                        }
                    }
                    else if (method.Name.Text == "DEACTIVATED_PLACEHOLDER")
                    {
                        if (DeactivatedEventHandler != null)
                        {
                            original = stat.Copy(call.Copy(CSEmit.Instance.Id(DeactivatedEventHandler)));
                        }
                        else
                        {
                            original = CSEmit.Instance.EmptyStat();
                        }
                    }
                }

                return original;
            });
            // Execute takes the block by ref, so the possibly replaced block is what gets
            // returned.
            replacer.Execute(ref codeTemplate);
            return codeTemplate;
        }
    }
}
