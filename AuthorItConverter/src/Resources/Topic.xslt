<?xml version="1.0" encoding="utf-8"?>
<!--
  One topic or title page: an .htm topic (head with the title and the stylesheet, body with the
  heading and the text), or with is_snippet 'true' an .flsnp snippet (the text only). The form
  (urn:aic) resolves styles, lists, links, pictures, snippets, variables and keywords.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:ait="http://www.authorit.com/xml/authorit" xmlns:aic="urn:aic"
                xmlns:MadCap="http://www.madcapsoftware.com/Schemas/MadCap.xsd"
                exclude-result-prefixes="ait aic">
  <xsl:include href="aic://x/Page.xslt"/>
  <xsl:param name="is_snippet" select="'false'"/>
  <xsl:variable name="id" select="string(/*/ait:Object/ait:ID)"/>

  <xsl:template match="/ait:Topic | /ait:TitlePage">
    <xsl:variable name="heading" select="(ait:Headings/ait:All | ait:Headings/ait:PrintHeading | ait:Headings/ait:HelpHeading | ait:Headings/ait:WebHeading)[normalize-space()][1]"/>
    <xsl:if test="aic:ProcessHelpContextString($id, string(ait:HelpContextString), '0')"/>
    <html>
      <head>
        <xsl:if test="$is_snippet != 'true'">
          <title><xsl:value-of select="aic:InjectFirstVariablePermutation(string($heading))"/></title>
        </xsl:if>
        <xsl:call-template name="stylesheet">
          <xsl:with-param name="id" select="$id"/>
        </xsl:call-template>
      </head>
      <body>
        <xsl:if test="$is_snippet != 'true'">
          <h1>
            <xsl:if test="not(aic:SetCurrentTopicID($id))">
              <xsl:copy-of select="aic:GetKeywordNodes()"/>
            </xsl:if>
            <xsl:value-of select="aic:InjectFirstVariablePermutation(string($heading))"/>
          </h1>
        </xsl:if>
        <xsl:apply-templates select="ait:Text/node()"/>
      </body>
    </html>
  </xsl:template>

  <!-- List paragraphs are gathered until the list ends, then come out as nested ul/ol. -->
  <xsl:template match="ait:p[aic:IsList(string(@id))]" priority="1">
    <xsl:value-of select="aic:PushListNode(.)"/>
    <xsl:if test="not(aic:IsNextListContinue(following-sibling::*[1]))">
      <xsl:apply-templates select="aic:PopListNodes()"/>
    </xsl:if>
  </xsl:template>

  <xsl:template match="ait:p[ait:tref and aic:IsSnippetBlock(ait:tref[1])]">
    <xsl:for-each select="ait:tref">
      <MadCap:snippetBlock src="{aic:RelativePath($id, string(@id), true())}"/>
    </xsl:for-each>
  </xsl:template>

  <xsl:template match="ait:p">
    <p class="{aic:GetStyleName(string(@id))}">
      <xsl:apply-templates/>
    </p>
  </xsl:template>

  <xsl:template match="ait:tref">
    <MadCap:snippetText src="{aic:RelativePath($id, string(@id), true())}"/>
  </xsl:template>

  <xsl:template match="ait:*[@href]">
    <a href="{aic:Resolve('href', $id, string(@href))}">
      <xsl:apply-templates/>
    </a>
  </xsl:template>

  <xsl:template match="ait:*[@fref]">
    <img src="{aic:Resolve('fref', $id, string(@fref))}" width="{aic:ImageWidth(string(@fref))}" height="{aic:ImageHeight(string(@fref))}"/>
  </xsl:template>

  <!-- The lists that PopListNodes builds, and any other element, keep their name. -->
  <xsl:template match="ul | ol | li | div | p | ait:*">
    <xsl:element name="{local-name()}">
      <xsl:copy-of select="@*"/>
      <xsl:apply-templates/>
    </xsl:element>
  </xsl:template>

  <xsl:template match="text()[contains(., '&lt;')]">
    <xsl:copy-of select="aic:WrapVariables(.)"/>
  </xsl:template>
</xsl:stylesheet>
