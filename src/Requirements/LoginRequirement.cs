/*
 * Serves as both the authorization requirement and its handler for SignalR hub invocations, and
 * succeeds only when the caller's identity is authenticated.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Authorization;

namespace Server.Requirements
{

    public class LoginRequirement : AuthorizationHandler<LoginRequirement, HubInvocationContext>,IAuthorizationRequirement
    {
        public LoginRequirement()
        {
        }


        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, LoginRequirement requirement, HubInvocationContext resource)
        {
            Console.WriteLine("LoginRequirement");
            // Nothing fails otherwise, so the requirement stays unmet and the policy denies unless
            // another handler succeeds.
            if (context.User.Identity?.IsAuthenticated == true)
            {
                context.Succeed(requirement);
            }
            await Task.CompletedTask;
        }
    }
}
