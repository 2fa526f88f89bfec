// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): the STS base class with the two steps
// NortaVio.Galnevo.MicrosoftIdentityModel patches (the token descriptor: AES-256 session keys for the relying party; the proof token: a PSHA1
// combined key), the scope and the request errors; Issue runs the steps as the host's request pipeline does.
using System;
using System.Runtime.CompilerServices;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.Tokens;

namespace Microsoft.IdentityModel.SecurityTokenService
{
    public class Scope
    {
        public string AppliesToAddress { get; set; }

        public string ReplyToAddress { get; set; }

        public System.IdentityModel.Tokens.SigningCredentials SigningCredentials { get; set; }

        public EncryptingCredentials EncryptingCredentials { get; set; }

        public bool SymmetricKeyEncryptionRequired { get; set; } = true;
    }

    public class InvalidRequestException : Exception
    {
        public InvalidRequestException(string message) : base(message) { }
    }

    public class RequestFailedException : Exception
    {
        public RequestFailedException(string message) : base(message) { }
    }

    public abstract class SecurityTokenService
    {
        protected SecurityTokenService(SecurityTokenServiceConfiguration securityTokenServiceConfiguration)
        {
            SecurityTokenServiceConfiguration = securityTokenServiceConfiguration;
        }

        public SecurityTokenServiceConfiguration SecurityTokenServiceConfiguration { get; private set; }

        /// <summary>The response to a request: the proof token of the scope's token descriptor.</summary>
        public virtual RequestSecurityTokenResponse Issue(IClaimsPrincipal principal, RequestSecurityToken request)
        {
            Scope scope = GetScope(principal, request);
            CreateSecurityTokenDescriptor(request, scope);
            GetOutputClaimsIdentity(principal, request, scope);
            RequestSecurityTokenResponse response = new RequestSecurityTokenResponse();
            ProofDescriptor proof = GetProofToken(request, scope);
            if (proof != null)
                proof.ApplyTo(response);
            return response;
        }

        protected abstract Scope GetScope(IClaimsPrincipal principal, RequestSecurityToken request);

        protected abstract IClaimsIdentity GetOutputClaimsIdentity(IClaimsPrincipal principal, RequestSecurityToken request, Scope scope);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual SecurityTokenDescriptor CreateSecurityTokenDescriptor(RequestSecurityToken request, Scope scope)
        {
            SecurityTokenDescriptor descriptor = new SecurityTokenDescriptor
            {
                AppliesToAddress = scope.AppliesToAddress,
                ReplyToAddress = scope.ReplyToAddress,
                SigningCredentials = scope.SigningCredentials ?? SecurityTokenServiceConfiguration.SigningCredentials,
            };
            if (scope.EncryptingCredentials != null && scope.EncryptingCredentials.SecurityKey is System.IdentityModel.Tokens.AsymmetricSecurityKey)
                descriptor.EncryptingCredentials = new EncryptedKeyEncryptingCredentials(scope.EncryptingCredentials, 256, System.IdentityModel.Tokens.SecurityAlgorithms.Aes256Encryption);
            return descriptor;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual ProofDescriptor GetProofToken(RequestSecurityToken request, Scope scope)
        {
            if (request.KeyType == "http://schemas.microsoft.com/idfx/keytype/asymmetric")
                return new AsymmetricProofDescriptor(request.UseKey.SecurityKeyIdentifier);
            if (!string.IsNullOrEmpty(request.KeyType) && request.KeyType != "http://schemas.microsoft.com/idfx/keytype/symmetric")
                return null;
            if (request.KeySizeInBits == null)
                throw new RequestFailedException(SR.GetString("ID2059"));
            return new SymmetricProofDescriptor((int)request.KeySizeInBits, scope.EncryptingCredentials, GetRequestorProofEncryptingCredentials(request),
                request.Entropy == null ? null : request.Entropy.GetKeyBytes(), request.EncryptWith);
        }

        protected virtual EncryptingCredentials GetRequestorProofEncryptingCredentials(RequestSecurityToken request)
        {
            return null;
        }
    }
}
